/*
 * Loads image files into 32-bit ARGB bitmaps, renders them with the conversion settings, and
 * encodes the result to a chosen format. Load tries three decoders in turn: a hand-parsed .ico
 * reader, then GDI+, then WIC. Every decoder hands back an independent 96 DPI copy. Render applies
 * flip and rotation, resize and placement, the shape mask, the background and the texts, in that
 * order. EncodeWithin repeatedly calls Render and Encode, lowering JPEG quality and then pixel
 * size until the bytes fit the limit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace BraveLix
{
    /// <summary>Abre, transforma e grava imagens; o que o System.Drawing não lê passa pelo codec WIC do Windows.</summary>
    internal static class ImageConversion
    {
        /// <summary>
        /// Render refuses any target size whose width or height exceeds this value.
        /// </summary>
        public const int MaximumSide = 8192;

        /// <summary>
        /// File-dialog filter made of alternating label and pattern pairs; the extension list
        /// matches the one IsImageFile accepts.
        /// </summary>
        public const string OpenFilter =
            "Imagens|*.png;*.jpg;*.jpeg;*.jfif;*.jpe;*.bmp;*.dib;*.gif;*.tif;*.tiff;*.ico;*.webp;" +
            "*.heic;*.heif;*.avif;*.jxr;*.wdp;*.hdp;*.dds" +
            "|Todos os arquivos|*.*";

        /// <summary>
        /// Formats and Extensions pair up by position; both hold six entries.
        /// </summary>
        public static readonly string[] Formats = { "PNG", "JPEG", "BMP", "GIF", "TIFF", "ICO (ícone)" };
        public static readonly string[] Extensions = { ".png", ".jpg", ".bmp", ".gif", ".tif", ".ico" };

        /// <summary>Formatos que guardam transparência de verdade.</summary>
        public static bool SupportsAlpha(int format) =>
            format == ConversionSettings.FormatPng || format == ConversionSettings.FormatTiff || format == ConversionSettings.FormatIcon;

        public static bool IsImageFile(string path)
        {
            // A null or missing extension becomes "", which is not in the list, so the result is
            // false; lowercasing makes the check case-insensitive.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return new[] { ".png", ".jpg", ".jpeg", ".jfif", ".jpe", ".bmp", ".dib", ".gif", ".tif", ".tiff",
                ".ico", ".webp", ".heic", ".heif", ".avif", ".jxr", ".wdp", ".hdp", ".dds" }
                .Contains(ext);
        }

        /// <summary>Abre a imagem como Bitmap de 32 bits com alfa, no tamanho original.</summary>
        public static Bitmap Load(string path)
        {
            // The whole file is read once so that each decoder tried below works from the same
            // bytes without reopening the file.
            byte[] data = File.ReadAllBytes(path);
            if (data.Length == 0) throw new InvalidOperationException("O arquivo “" + Path.GetFileName(path) + "” está vazio.");
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // For .ico files the directory is parsed directly so the largest entry is picked; a
            // null result or a decoding exception falls through to the generic decoders.
            if (ext == ".ico")
            {
                try
                {
                    Bitmap icon = LoadIcon(data);
                    if (icon != null) return icon;
                }
                catch (ArgumentException) { }
                catch (ExternalException) { }
            }
            // Exceptions of these three types are treated as "GDI+ cannot decode this" and fall
            // through to WIC instead of reaching the caller.
            try
            {
                // Image.FromStream needs its stream alive while the image is used, so the pixels
                // are copied into an independent bitmap before both are disposed.
                using (var ms = new MemoryStream(data))
                using (var original = Image.FromStream(ms))
                {
                    Bitmap copy = Copy(original);
                    // Copy draws pixels in their stored orientation, so the EXIF orientation is
                    // applied to the copy afterwards.
                    Orient(original, copy);
                    return copy;
                }
            }
            catch (ArgumentException) { }
            catch (OutOfMemoryException) { }
            catch (ExternalException) { }
            // WIC is the last resort and handles formats GDI+ does not read, depending on the
            // codecs installed on this Windows.
            try { return LoadWic(data); }
            catch (Exception ex)
            {
                // Out-of-memory errors are rethrown unchanged, so they are not reported as an
                // unsupported format.
                if (ex is OutOfMemoryException) throw;
                throw new InvalidOperationException("Não foi possível ler “" + Path.GetFileName(path) +
                    "”. Formato de imagem não suportado neste Windows.");
            }
        }

        private static Bitmap LoadIcon(byte[] data)
        {
            // Checks the ICO header: reserved word 0, type 1, then the entry count; 22 bytes is
            // the 6-byte header plus one 16-byte directory entry.
            if (data.Length < 22 || BitConverter.ToUInt16(data, 0) != 0 || BitConverter.ToUInt16(data, 2) != 1) return null;
            int count = BitConverter.ToUInt16(data, 4);
            int best = -1, bestSize = 0;
            // Stops at the declared count or at the last directory entry that fits entirely in the
            // data, whichever comes first.
            for (int i = 0; i < count && 6 + 16 * i + 16 <= data.Length; i++)
            {
                // In an ICO directory entry, a width byte of 0 means 256 pixels.
                int size = data[6 + 16 * i] == 0 ? 256 : data[6 + 16 * i];
                if (size > bestSize) { bestSize = size; best = i; }
            }
            if (best < 0) return null;
            // Bytes 8 and 12 of the chosen entry hold the image data length and its offset from
            // the start of the file.
            int bytes = BitConverter.ToInt32(data, 6 + 16 * best + 8), offset = BitConverter.ToInt32(data, 6 + 16 * best + 12);
            // The long sum keeps a large offset plus length from overflowing past the bounds
            // check.
            if (offset < 0 || bytes < 8 || (long)offset + bytes > data.Length) return null;
            // An entry starting with the PNG signature bytes is decoded as a standalone PNG
            // straight from its slice of the data.
            if (data[offset] == 137 && data[offset + 1] == 80)
            {
                using (var ms = new MemoryStream(data, offset, bytes))
                using (var png = Image.FromStream(ms))
                    return Copy(png);
            }
            // Other entries go through System.Drawing.Icon, which is asked for the size of the
            // chosen entry.
            using (var ms = new MemoryStream(data))
            using (var icon = new global::System.Drawing.Icon(ms, bestSize, bestSize))
            using (var ic = icon.ToBitmap())
                return Copy(ic);
        }

        public static Bitmap Copy(Image image)
        {
            // Rejects empty images and images over 200 million pixels before allocating the 32-bit
            // copy.
            if (image.Width < 1 || image.Height < 1) throw new InvalidOperationException("A imagem está vazia.");
            if ((long)image.Width * image.Height > 200_000_000L)
                throw new InvalidOperationException("A imagem é grande demais (" + image.Width + " × " + image.Height + " px).");
            var copy = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            // The copy is set to 96 DPI so that it does not carry the source resolution.
            copy.SetResolution(96, 96);
            using (Graphics g = Graphics.FromImage(copy))
            {
                // SourceCopy writes source alpha as is instead of blending onto the transparent
                // target; nearest-neighbour at a 1:1 scale leaves pixel values unchanged.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
            }
            return copy;
        }

        private static void Orient(Image image, Bitmap copy)
        {
            const int tagOrientation = 0x0112;
            // Images without the orientation tag, or whose value is too short to hold a 16-bit
            // number, are left untouched.
            if (Array.IndexOf(image.PropertyIdList, tagOrientation) < 0) return;
            PropertyItem item = image.GetPropertyItem(tagOrientation);
            if (item.Value == null || item.Value.Length < 2) return;
            // Maps EXIF orientation values 2 to 8 onto GDI+ rotate and flip operations; 1 and
            // unknown values mean no change.
            var flip = (BitConverter.ToUInt16(item.Value, 0)) switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone
            };
            if (flip != RotateFlipType.RotateNoneFlipNone) copy.RotateFlip(flip);
        }

        private static Bitmap LoadWic(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                // OnLoad decodes everything while the stream is still open, because the stream is
                // disposed when the method returns; only the first frame is used.
                BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapSource frame = decoder.Frames[0];
                // Bgra32 matches the in-memory byte order of GDI+ Format32bppArgb, so the pixels
                // can be copied without reordering.
                var converted = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                int width = converted.PixelWidth, height = converted.PixelHeight;
                if (width < 1 || height < 1 || (long)width * height > 200_000_000L)
                    throw new InvalidOperationException("Tamanho de imagem inválido.");
                var copy = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                copy.SetResolution(96, 96);
                BitmapData dest = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // Int32Rect.Empty copies the whole frame; the buffer size is the locked stride
                // times the height.
                try { converted.CopyPixels(System.Windows.Int32Rect.Empty, dest.Scan0, dest.Stride * height, dest.Stride); }
                finally { copy.UnlockBits(dest); }
                return copy;
            }
        }

        // --- Tamanho de saída e posição da imagem -----------------------------------------

        /// <summary>Tamanho da imagem depois da rotação — sem redimensionar.</summary>
        public static Size Oriented(int w, int h, ConversionSettings s) =>
            s.Rotation == 90 || s.Rotation == 270 ? new Size(h, w) : new Size(w, h);

        /// <summary>Tamanho (px) depois do redimensionamento. Proporção bloqueada ⇒ ajusta dentro da caixa.</summary>
        public static Size TargetSize(int sourceW, int sourceH, ConversionSettings s)
        {
            // Resizing works on the rotated size. Example: 4000×3000 at Rotation 90 becomes
            // 3000×4000; Contain in a 1000×1000 box gives k = min(0.333, 0.25) = 0.25, so the
            // result is 750×1000.
            Size o = Oriented(sourceW, sourceH, s);
            if (!s.Resize) return o;
            // Box sides below 1 are raised to 1, which keeps the divisions below from producing
            // zero or infinite sizes.
            int bw = Math.Max(1, s.Width), bh = Math.Max(1, s.Height);
            if (s.Fit == ConversionSettings.FitContain)
            {
                double k = Math.Min(bw / (double)o.Width, bh / (double)o.Height);
                return new Size(Math.Max(1, (int)Math.Round(o.Width * k)), Math.Max(1, (int)Math.Round(o.Height * k)));
            }
            // Every fit mode other than Contain uses the box exactly; Placement decides how the
            // image sits inside it.
            return new Size(bw, bh);
        }

        /// <summary>Retângulo (margens inclusas) onde a imagem cai na tela de tamanho <paramref name="canvas"/>.</summary>
        public static RectangleF Placement(Size src, Size canvas, ConversionSettings s)
        {
            // Stretch and Contain fill the whole canvas, because Contain's canvas already has the
            // image's aspect ratio.
            if (!s.Resize || s.Fit == ConversionSettings.FitStretch || s.Fit == ConversionSettings.FitContain)
                return new RectangleF(0, 0, canvas.Width, canvas.Height);
            // Crop covers the canvas (larger ratio) and then zooms by at least 1; the other mode
            // fits inside (smaller ratio), which leaves margins.
            double factor = s.Fit == ConversionSettings.FitCrop
                ? Math.Max(canvas.Width / (double)src.Width, canvas.Height / (double)src.Height) * Math.Max(1, s.Zoom)
                : Math.Min(canvas.Width / (double)src.Width, canvas.Height / (double)src.Height);
            double w = src.Width * factor, h = src.Height * factor;
            // Focus from 0 to 1 slides the image across the leftover space. Example: 2000×1000
            // cropped into 500×500 gives factor 0.5 and size 1000×500; FocusX 0.5 puts x at (500 −
            // 1000) × 0.5 = −250, which centres it.
            return new RectangleF((float)((canvas.Width - w) * Clamp01(s.FocusX)),
                (float)((canvas.Height - h) * Clamp01(s.FocusY)), (float)w, (float)h);
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        // --- Renderização -----------------------------------------------------------------

        /// <summary>Imagem final: espelho e rotação, redimensionamento, corte de formato, fundo e textos.</summary>
        public static Bitmap Render(Bitmap source, ConversionSettings s)
        {
            // The size limit is checked before any bitmap is allocated.
            Size target = TargetSize(source.Width, source.Height, s);
            if (target.Width > MaximumSide || target.Height > MaximumSide)
                throw new InvalidOperationException("O tamanho máximo é " + MaximumSide + " × " + MaximumSide + " px.");

            Bitmap oriented = null;
            try
            {
                // Flip and rotation are applied to a clone so that the caller's source bitmap is
                // never modified.
                RotateFlipType flip = Flip(s);
                if (flip != RotateFlipType.RotateNoneFlipNone)
                {
                    oriented = (Bitmap)source.Clone();
                    oriented.RotateFlip(flip);
                }
                Bitmap work = oriented ?? source;
                // Placement gets the size after rotation, which matches the orientation TargetSize
                // assumed.
                RectangleF place = Placement(work.Size, target, s);

                var layer = new Bitmap(target.Width, target.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(layer))
                using (var attributes = new ImageAttributes())
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    // TileFlipXY mirrors edge pixels when the bicubic filter samples past the
                    // border, so the edges do not fade into transparency.
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    // Three points give the upper-left, upper-right and lower-left corners of the
                    // destination parallelogram, here an axis-aligned rectangle that may extend
                    // past the canvas.
                    var destination = new[]
                    {
                        new PointF(place.Left, place.Top),
                        new PointF(place.Right, place.Top),
                        new PointF(place.Left, place.Bottom)
                    };
                    g.DrawImage(work, destination, new RectangleF(0, 0, work.Width, work.Height),
                        GraphicsUnit.Pixel, attributes);
                }

                // The shape mask cuts the image layer before the background is added, so corners
                // outside the shape show the background colour.
                if (s.Shape != ConversionSettings.ShapeNone) ApplyShape(layer, s);

                System.Drawing.Color background = BackgroundColor(s);
                // A background with alpha above zero is laid under the layer on a new bitmap, and
                // the old layer is disposed; a transparent background leaves the layer as it is.
                if (background.A > 0)
                {
                    var flat = new Bitmap(target.Width, target.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(flat))
                    {
                        g.Clear(background);
                        g.DrawImageUnscaled(layer, 0, 0);
                    }
                    layer.Dispose();
                    layer = flat;
                }

                // Texts are drawn last, so neither the shape mask nor the background covers them.
                if (s.Texts != null && s.Texts.Length > 0) ImageEditing.DrawTexts(layer, s.Texts);
                // DPI below 1 is raised to 1 and is stored as metadata only; it does not change
                // the pixel count.
                layer.SetResolution(Math.Max(1, s.Dpi), Math.Max(1, s.Dpi));
                return layer;
            }
            finally
            {
                // Only the clone is disposed; when no flip is needed, work is the caller's source.
                if (oriented != null) oriented.Dispose();
            }
        }

        private static RotateFlipType Flip(ConversionSettings s)
        {
            // Normalises any angle into 0–359. Example: −90 gives ((−90 % 360) + 360) % 360 = 270.
            int angle = ((s.Rotation % 360) + 360) % 360;
            // A vertical flip is expressed as a 180° turn plus a horizontal mirror, so both flips
            // together cancel the mirror and leave only an extra 180°.
            bool mirror = s.FlipX ^ s.FlipY; // inverter eixo = espelhar
            if (s.FlipY) angle = (angle + 180) % 360;
            // Example: Rotation 90 with only FlipY set gives angle 270 and mirror true, so the
            // result is Rotate270FlipX.
            switch (angle)
            {
                case 90: return mirror ? RotateFlipType.Rotate90FlipX : RotateFlipType.Rotate90FlipNone;
                case 180: return mirror ? RotateFlipType.Rotate180FlipX : RotateFlipType.Rotate180FlipNone;
                case 270: return mirror ? RotateFlipType.Rotate270FlipX : RotateFlipType.Rotate270FlipNone;
                default: return mirror ? RotateFlipType.RotateNoneFlipX : RotateFlipType.RotateNoneFlipNone;
            }
        }

        public static System.Drawing.Color BackgroundColor(ConversionSettings s)
        {
            if (s.Background == ConversionSettings.BackgroundWhite) return System.Drawing.Color.White;
            if (s.Background == ConversionSettings.BackgroundBlack) return System.Drawing.Color.Black;
            // A custom colour is always made fully opaque.
            if (s.Background == ConversionSettings.BackgroundCustom) return System.Drawing.Color.FromArgb(255, s.Custom);
            // With no explicit choice, alpha formats stay transparent and the rest get white.
            return SupportsAlpha(s.Format) ? System.Drawing.Color.Transparent : System.Drawing.Color.White;
        }

        /// <summary>Caminho do recorte de formato dentro de um retângulo.</summary>
        public static GraphicsPath ShapePath(RectangleF r, ConversionSettings s)
        {
            var path = new GraphicsPath();
            if (s.Shape == ConversionSettings.ShapeEllipse) path.AddEllipse(r);
            else if (s.Shape == ConversionSettings.ShapeRounded)
            {
                // The value is the arc's bounding-box side, so Radius is capped at 50 percent of
                // the shorter side times 2. Example: 400×200 with Radius 25 gives 200 × 0.25 × 2 =
                // 100.
                float radius = (float)(Math.Min(r.Width, r.Height) * Math.Max(0, Math.Min(50, s.Radius)) / 100.0 * 2);
                if (radius < 1) path.AddRectangle(r);
                else
                {
                    // The four quarter arcs run clockwise from the upper-left corner, and
                    // CloseFigure joins them with straight edges.
                    path.AddArc(r.Left, r.Top, radius, radius, 180, 90);
                    path.AddArc(r.Right - radius, r.Top, radius, radius, 270, 90);
                    path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(r.Left, r.Bottom - radius, radius, radius, 90, 90);
                    path.CloseFigure();
                }
            }
            else path.AddRectangle(r);
            return path;
        }

        private static void ApplyShape(Bitmap layer, ConversionSettings s)
        {
            int w = layer.Width, h = layer.Height;
            // The shape is drawn antialiased in white on a transparent mask, so the mask's alpha
            // holds the coverage of each pixel.
            using (var mask = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(mask))
                {
                    using (GraphicsPath path = ShapePath(new RectangleF(0, 0, w, h), s))
                    {
                        g.Clear(System.Drawing.Color.Transparent);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.FillPath(System.Drawing.Brushes.White, path);
                    }
                }

                // Mantém o alfa da imagem e descarta o resto por fora do formato.
                BitmapData dest = layer.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                BitmapData src = mask.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Rows are copied through managed buffers one stride at a time, covering
                    // padding bytes as well.
                    var a = new byte[dest.Stride];
                    var b = new byte[src.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        // Row addresses are computed in 64-bit to avoid overflow on large images.
                        IntPtr ra = new IntPtr(dest.Scan0.ToInt64() + (long)y * dest.Stride);
                        IntPtr rb = new IntPtr(src.Scan0.ToInt64() + (long)y * src.Stride);
                        Marshal.Copy(ra, a, 0, a.Length);
                        Marshal.Copy(rb, b, 0, b.Length);
                        for (int x = 0; x < w; x++)
                        {
                            // Byte 3 of each BGRA pixel is alpha; colour channels are kept.
                            int i = x * 4 + 3;
                            // Multiplies image alpha by mask coverage. Example: alpha 200 under
                            // coverage 128 becomes 200 × 128 / 255 = 100; the product fits in an
                            // int.
                            a[i] = (byte)(a[i] * b[i] / 255);
                        }
                        Marshal.Copy(a, 0, ra, a.Length);
                    }
                }
                finally
                {
                    layer.UnlockBits(dest);
                    mask.UnlockBits(src);
                }
            }
        }

        // --- Gravação ---------------------------------------------------------------------

        public static void Encode(Bitmap result, ConversionSettings s, Stream output)
        {
            switch (s.Format)
            {
                case ConversionSettings.FormatJpeg:
                {
                    // The JPEG quality parameter needs the codec object, so it is looked up among
                    // the installed encoders.
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    // JPEG, BMP and GIF are written from a 24-bit copy laid on the background
                    // colour, so no alpha reaches these formats.
                    using (Bitmap flat = Flatten(result, s, PixelFormat.Format24bppRgb))
                    using (var parameters = new EncoderParameters(1))
                    {
                        // Quality is clamped to 1–100 before it is passed to the encoder.
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, Math.Max(1, Math.Min(100, (long)s.Quality)));
                        flat.Save(output, codec, parameters);
                    }
                    break;
                }
                case ConversionSettings.FormatBmp:
                    using (Bitmap flat = Flatten(result, s, PixelFormat.Format24bppRgb)) flat.Save(output, ImageFormat.Bmp);
                    break;
                case ConversionSettings.FormatGif:
                    using (Bitmap flat = Flatten(result, s, PixelFormat.Format24bppRgb)) flat.Save(output, ImageFormat.Gif);
                    break;
                case ConversionSettings.FormatTiff:
                {
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Tiff.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        // TIFF is saved straight from the 32-bit result with LZW compression, so
                        // alpha is kept.
                        parameters.Param[0] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionLZW);
                        result.Save(output, codec, parameters);
                    }
                    break;
                }
                case ConversionSettings.FormatIcon:
                    WriteIcon(result, output);
                    break;
                default:
                    // PNG is the default for any format value not matched above.
                    result.Save(output, ImageFormat.Png);
                    break;
            }
        }

        /// <summary>Grava respeitando o limite em bytes: baixa a qualidade (JPEG) e, se preciso, o tamanho.</summary>
        public static byte[] EncodeWithin(Bitmap source, ConversionSettings s, out string note)
        {
            // The note stays empty when the first encode already fits.
            note = "";
            byte[] best;
            using (Bitmap rendered = Render(source, s))
            {
                best = EncodeBytes(rendered, s);
                // A limit of zero or less means no limit.
                if (s.MaxBytes <= 0 || best.Length <= s.MaxBytes) return best;

                if (s.Format == ConversionSettings.FormatJpeg)
                {
                    // Binary search for the highest JPEG quality from 30 up to one below the
                    // current setting that fits. Example: Quality 90 searches 30–89 and tries 59
                    // first; at Quality 30 or below the range is empty.
                    int low = 30, high = Math.Max(30, s.Quality) - 1, chosen = -1;
                    byte[] chosenBytes = null;
                    while (low <= high)
                    {
                        int quality = (low + high) / 2;
                        ConversionSettings attempt = s.Clone();
                        attempt.Quality = quality;
                        byte[] bytes = EncodeBytes(rendered, attempt);
                        // A fitting quality is kept and the search moves higher; a quality that is
                        // too large moves it lower.
                        if (bytes.Length <= s.MaxBytes) { chosenBytes = bytes; chosen = quality; low = quality + 1; }
                        else high = quality - 1;
                    }
                    // If even quality 30 is too large, the code continues to shrinking.
                    if (chosenBytes != null)
                    {
                        note = "qualidade reduzida para " + chosen + "%";
                        return chosenBytes;
                    }
                }
            }

            // Precisa encolher para caber.
            Size size = TargetSize(source.Width, source.Height, s);
            // The base size is the full target size; scales below are fractions of it.
            ConversionSettings shrink = s.Clone();
            if (s.Format == ConversionSettings.FormatJpeg)
            {
                // Ao encolher, a qualidade fica em no máximo 70%.
                shrink.Quality = Math.Min(s.Quality, 70);
                // For JPEG the estimate is rebuilt at the capped quality, so the first scale guess
                // reflects the smaller files that quality gives.
                using (Bitmap rendered = Render(source, s)) best = EncodeBytes(rendered, shrink);
            }
            // maxScale tracks the smallest scale known to be too large; 1.0 is the full size,
            // which already failed.
            double maxScale = 1.0;
            // File size roughly follows pixel area, so the scale is the square root of the byte
            // ratio with a 5% margin. Example: limit 500000 and 2000000 bytes give √0.25 × 0.95 =
            // 0.475.
            double scale = Math.Min(0.97, Math.Sqrt((double)s.MaxBytes / best.Length) * 0.95);
            byte[] fits = null;
            Size fitsSize = Size.Empty;
            Func<double, byte[]> at = delegate(double f)
            {
                int w = Math.Max(1, (int)(size.Width * f)), h = Math.Max(1, (int)(size.Height * f));
                ConversionSettings forSize = shrink.Clone();
                // Without resizing, or with Contain, the output is forced to stretch to exactly
                // w×h, which gives a known size; other fit modes keep their mode in the smaller
                // box.
                if (!s.Resize || s.Fit == ConversionSettings.FitContain)
                {
                    forSize.Resize = true;
                    forSize.Fit = ConversionSettings.FitStretch;
                }
                forSize.Width = w;
                forSize.Height = h;
                using (Bitmap rendered = Render(source, forSize)) return EncodeBytes(rendered, forSize);
            };
            // At most 14 shrinking steps; each failure lowers the scale by at least 3% and
            // remembers the failed scale as the upper bound.
            for (int attempts = 0; attempts < 14 && fits == null; attempts++)
            {
                // Stops once either side would drop below 16 pixels; no result is found then.
                if (size.Width * scale < 16 || size.Height * scale < 16) break;
                byte[] tried = at(scale);
                if (tried.Length <= s.MaxBytes) { fits = tried; fitsSize = new Size((int)(size.Width * scale), (int)(size.Height * scale)); }
                else { maxScale = scale; scale = Math.Min(scale * 0.97, scale * Math.Sqrt((double)s.MaxBytes / tried.Length) * 0.95); }
            }
            if (fits != null)
            {
                // Bisects between the fitting scale and the smallest failing one, up to 7 times
                // while the gap exceeds 1%, to keep as many pixels as the limit allows.
                for (int attempts = 0; attempts < 7 && maxScale - scale > 0.01; attempts++)
                {
                    double middle = (scale + maxScale) / 2;
                    byte[] tried = at(middle);
                    if (tried.Length <= s.MaxBytes) { scale = middle; fits = tried; fitsSize = new Size((int)(size.Width * middle), (int)(size.Height * middle)); }
                    else maxScale = middle;
                }
                note = "reduzida para " + fitsSize.Width + " × " + fitsSize.Height + " px" +
                    (s.Format == ConversionSettings.FormatJpeg ? " e qualidade " + shrink.Quality + "%" : "");
                return fits;
            }
            // Reached when no scale down to 16 pixels fits the limit.
            throw new InvalidOperationException("Não foi possível deixar a imagem com até " + Bytes(s.MaxBytes) + ". Aumente o limite ou escolha JPEG.");
        }

        private static byte[] EncodeBytes(Bitmap result, ConversionSettings s)
        {
            // Encodes into memory so that the caller can compare the byte count with the limit.
            using (var ms = new MemoryStream())
            {
                Encode(result, s, ms);
                return ms.ToArray();
            }
        }

        private static Bitmap Flatten(Bitmap source, ConversionSettings s, PixelFormat format)
        {
            var flat = new Bitmap(source.Width, source.Height, format);
            // Keeps the DPI set by Render in the flattened copy.
            flat.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(flat))
            {
                // O fundo vale mesmo sobre fotos: alfa com transparência vira a cor escolhida.
                g.Clear(BackgroundColor(s));
                // Drawing onto the 24-bit target blends any alpha onto the cleared colour.
                g.DrawImageUnscaled(source, 0, 0);
            }
            return flat;
        }

        /// <summary>Ícone .ico com imagens quadradas em vários tamanhos (PNG por dentro), para o recorte em formato redondo ficar redondo.</summary>
        private static void WriteIcon(Bitmap source, Stream output)
        {
            // The largest icon entry is 256 pixels or the longer image side, whichever is smaller.
            int largest = Math.Min(256, Math.Max(source.Width, source.Height));
            var sizes = new[] { 256, 128, 64, 48, 32, 24, 16 }.Where(v => v <= largest).ToList();
            // Images smaller than 16 pixels get a single entry at their own size.
            if (sizes.Count == 0) sizes.Add(Math.Max(1, largest));
            var pngs = new List<byte[]>();
            foreach (int size in sizes)
            {
                using (Bitmap canvas = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.Clear(System.Drawing.Color.Transparent);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Each entry is square; the image is fitted inside it and centred, with
                        // transparent margins on the short axis.
                        double factor = Math.Min(size / (double)source.Width, size / (double)source.Height);
                        float w = (float)(source.Width * factor), h = (float)(source.Height * factor);
                        g.DrawImage(source, (size - w) / 2f, (size - h) / 2f, w, h);
                    }
                    using (var ms = new MemoryStream()) { canvas.Save(ms, ImageFormat.Png); pngs.Add(ms.ToArray()); }
                }
            }
            var writer = new BinaryWriter(output);
            // ICO header: reserved 0, type 1, then the image count.
            writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)pngs.Count);
            // Image data starts after the header and the 16-byte entries. Example: 3 entries put
            // the first PNG at 6 + 48 = 54.
            int offset = 6 + 16 * pngs.Count;
            for (int i = 0; i < pngs.Count; i++)
            {
                // Width and height bytes are 0 for 256, the same convention LoadIcon reads.
                writer.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                writer.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                writer.Write((byte)0); writer.Write((byte)0);
                // One plane and 32 bits per pixel, then the data length and offset; the offset
                // advances by each PNG's length.
                writer.Write((ushort)1); writer.Write((ushort)32);
                writer.Write(pngs[i].Length); writer.Write(offset);
                offset += pngs[i].Length;
            }
            foreach (byte[] png in pngs) writer.Write(png);
            // The writer is flushed but not disposed, which leaves the output stream open for the
            // caller.
            writer.Flush();
        }

        public static string Bytes(long value)
        {
            System.Globalization.CultureInfo pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // Values are shown in 1024-based units with pt-BR formatting.
            if (value < 1024) return value + " B";
            // Below 10 KB one decimal is shown, with a comma under pt-BR: 1536 gives "1,5 KB" and
            // 20480 gives "20 KB".
            if (value < 1024 * 1024) { double kb = value / 1024.0; return kb.ToString(value < 10240 ? "0.0" : "0", pt) + " KB"; }
            return (value / 1048576.0).ToString("0.0", pt) + " MB";
        }

        // --- Pré-visualização -------------------------------------------------------------

        /// <summary>Versão reduzida para a pré-visualização em tela, para conversões rápidas.</summary>
        public static Bitmap Proxy(Bitmap source, int side)
        {
            // Scales the longer side down to side without enlarging. Example: 4000×3000 with side
            // 1000 gives 0.25, so the proxy is 1000×750.
            double factor = Math.Min(1.0, side / (double)Math.Max(source.Width, source.Height));
            // An image that already fits is cloned, so the caller always receives a bitmap it
            // owns.
            if (factor >= 1.0) return (Bitmap)source.Clone();
            int w = Math.Max(1, (int)Math.Round(source.Width * factor)), h = Math.Max(1, (int)Math.Round(source.Height * factor));
            var proxy = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(proxy))
            using (var attributes = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // Mirrored edge sampling keeps the proxy's borders from fading, the same as in
                // Render.
                g.DrawImage(source, new Rectangle(0, 0, w, h), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
            return proxy;
        }
    }
}
