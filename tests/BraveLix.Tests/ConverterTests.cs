/*
 * Exercises the image converter end to end. ImageConversion renders and encodes a synthetic photo
 * in each format, under a byte limit and with each fit mode. ImageReconstruct fills masked holes,
 * ImageEditing draws text, and two ImageConverterPanel instances pass project settings to each
 * other through JSON. Files go to GUID folders under the temp directory, which finally blocks
 * delete. Encode renders and encodes into memory, so byte sizes can be compared without writing
 * files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// The image converter: ImageConversion with its settings, the area removal, the texts and
    /// the panel's project settings.
    /// </summary>
    public class ConverterTests
    {
        /// <summary>
        /// Left half red, right half blue, with a soft gradient so compression has work to do.
        /// </summary>
        private static Bitmap Photo(int w = 200, int h = 120)
        {
            var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            // Red dominates left of w / 2 and blue right of it; the green channel varies with x
            // and y, modulo 80 and 90, so neighbouring pixels differ.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    bitmap.SetPixel(x, y, x < w / 2 ? Color.FromArgb(220, (x * 7 + y * 3) % 80, 40) : Color.FromArgb(30, (x * 5 + y * 11) % 90, 210));
            return bitmap;
        }

        private static byte[] Encode(Bitmap source, ConversionSettings s)
        {
            // Render builds the result bitmap from the settings and Encode writes it into the
            // stream; the bitmap is disposed once its bytes are taken.
            using (var result = ImageConversion.Render(source, s)) using (var stream = new MemoryStream()) { ImageConversion.Encode(result, s, stream); return stream.ToArray(); }
        }

        [Fact]
        public void EveryFormatEncodesAndReadsBack()
        {
            using (var photo = Photo())
            {
                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    // Formats and Extensions are read as parallel arrays indexed by the same
                    // format number.
                    for (int format = 0; format < ImageConversion.Formats.Length; format++)
                    {
                        string path = Path.Combine(folder, "a" + ImageConversion.Extensions[format]);
                        File.WriteAllBytes(path, Encode(photo, new ConversionSettings { Format = format }));
                        // An icon holds square sizes up to the larger side; Load takes the largest.
                        using (var back = ImageConversion.Load(path)) Assert.Equal(format == ConversionSettings.FormatIcon ? new Size(128, 128) : new Size(200, 120), back.Size);
                    }
                    // A 256 × 256 icon with margins puts the 200 × 120 photo on a square canvas,
                    // and Load reads back the full 256 square.
                    var icon = new ConversionSettings { Format = ConversionSettings.FormatIcon, Resize = true, Width = 256, Height = 256, Fit = ConversionSettings.FitMargins };
                    File.WriteAllBytes(Path.Combine(folder, "b.ico"), Encode(photo, icon));
                    using (var back = ImageConversion.Load(Path.Combine(folder, "b.ico"))) Assert.Equal(new Size(256, 256), back.Size);
                }
                finally { Directory.Delete(folder, true); }
                var high = Encode(photo, new ConversionSettings { Format = ConversionSettings.FormatJpeg, Quality = 95 });
                var low = Encode(photo, new ConversionSettings { Format = ConversionSettings.FormatJpeg, Quality = 20 });
                // Same photo at the same size, so the lower quality must produce fewer bytes.
                Assert.True(low.Length < high.Length);
            }
        }

        [Fact]
        public void SizeLimitIsMetWithANoteOrRefused()
        {
            using (var photo = Photo(400, 300))
            {
                // Quality 100 gives the largest JPEG, and its length sets a limit of one third of
                // it.
                var s = new ConversionSettings { Format = ConversionSettings.FormatJpeg, Quality = 100 };
                long full = Encode(photo, s).Length;
                s.MaxBytes = full / 3;
                string note;
                var bytes = ImageConversion.EncodeWithin(photo, s, out note);
                // The result must hold between 1 byte and the limit, and the note must be
                // non-empty because meeting the limit changed the requested output.
                Assert.InRange(bytes.Length, 1, s.MaxBytes);
                Assert.NotEqual("", note);
                var png = new ConversionSettings { Format = ConversionSettings.FormatBmp, MaxBytes = 60 };
                // A 400 × 300 BMP cannot come near 60 bytes, so EncodeWithin throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => ImageConversion.EncodeWithin(photo, png, out note));
            }
        }

        [Fact]
        public void FitModesSizeAndPlaceTheImage()
        {
            var src = new Size(400, 200);
            Func<int, ConversionSettings> box = fit => new ConversionSettings { Resize = true, Width = 100, Height = 100, Fit = fit };
            // Contain scales 400 × 200 by 0.25 to fit the 100 × 100 box, so the canvas shrinks to
            // 100 × 50 and the image fills it from the origin.
            Assert.Equal(new Size(100, 50), ImageConversion.TargetSize(400, 200, box(ConversionSettings.FitContain)));
            Assert.Equal(new RectangleF(0, 0, 100, 50), ImageConversion.Placement(src, new Size(100, 50), box(ConversionSettings.FitContain)));
            Assert.Equal(new Size(100, 100), ImageConversion.TargetSize(400, 200, box(ConversionSettings.FitMargins)));
            // Margins keeps the 100 × 100 canvas and centres the 100 × 50 image, (100 − 50) / 2 =
            // 25 pixels down.
            Assert.Equal(new RectangleF(0, 25, 100, 50), ImageConversion.Placement(src, new Size(100, 100), box(ConversionSettings.FitMargins)));
            // Crop scales by 0.5 to cover the box, giving 200 × 100, and centres it, so (100 −
            // 200) / 2 = −50 runs off the left edge.
            Assert.Equal(new RectangleF(-50, 0, 200, 100), ImageConversion.Placement(src, new Size(100, 100), box(ConversionSettings.FitCrop)));
            // Stretch ignores the aspect ratio and fills the whole canvas.
            Assert.Equal(new RectangleF(0, 0, 100, 100), ImageConversion.Placement(src, new Size(100, 100), box(ConversionSettings.FitStretch)));
            var turned = box(ConversionSettings.FitContain); turned.Rotation = 90;
            // A 90° rotation makes the source 200 × 400 before contain, which gives 50 × 100.
            Assert.Equal(new Size(50, 100), ImageConversion.TargetSize(400, 200, turned));
        }

        [Fact]
        public void ReconstructFillsOnlyTheHoleFromItsSurroundings()
        {
            using (var photo = new Bitmap(80, 60, PixelFormat.Format32bppArgb))
            {
                // A green background with a black 12 × 10 rectangle at (30, 20) and a white 10 ×
                // 10 square in the bottom-left corner.
                using (var g = Graphics.FromImage(photo)) { g.Clear(Color.FromArgb(40, 160, 90)); g.FillRectangle(Brushes.Black, 30, 20, 12, 10); g.FillRectangle(Brushes.White, 0, 50, 10, 10); }
                var hole = new bool[80 * 60];
                // Each hole covers its patch with a margin: 16 × 14 from (28, 18) around the
                // rectangle, and 12 × 12 from (0, 48) reaching both edges.
                for (int y = 0; y < 60; y++) for (int x = 0; x < 80; x++) hole[y * 80 + x] = (x >= 28 && x < 44 && y >= 18 && y < 32) || (x < 12 && y >= 48);
                using (var result = ImageReconstruct.Reconstruct(photo, hole))
                    for (int y = 0; y < 60; y++) for (int x = 0; x < 80; x++)
                        {
                            Color before = photo.GetPixel(x, y), after = result.GetPixel(x, y);
                            // Outside the holes every pixel must match exactly; inside them, the
                            // ranges hold only if both the black and the white were replaced by
                            // values near the surrounding green of 40, 160, 90.
                            if (!hole[y * 80 + x]) Assert.Equal(before.ToArgb(), after.ToArgb());
                            else { Assert.InRange(after.G, 140, 180); Assert.InRange(after.R, 20, 60); }
                        }
            }
        }

        [Fact]
        public void TextsAreDrawnInTheirColour()
        {
            using (var layer = new Bitmap(300, 100, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(layer)) g.Clear(Color.Black);
                // Outline is off, so the letters carry the exact colour that the count below looks
                // for.
                ImageEditing.DrawTexts(layer, new[] { new ImageText { Text = "BRAVO", Color = Color.FromArgb(255, 200, 0), Size = 0.5, X = 0.5, Y = 0.5, Outline = false } });
                int hits = 0;
                for (int y = 0; y < 100; y++) for (int x = 0; x < 300; x++) if (layer.GetPixel(x, y).ToArgb() == Color.FromArgb(255, 200, 0).ToArgb()) hits++;
                // More than 200 exact matches shows the text was drawn in its colour, and the
                // corner staying black shows the rest of the layer was left alone.
                Assert.True(hits > 200);
                Assert.Equal(Color.Black.ToArgb(), layer.GetPixel(2, 2).ToArgb());
            }
        }

        [Fact]
        public void ProjectSettingsSurviveAJsonRoundTrip()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string file = Path.Combine(folder, "foto.png");
                using (var photo = Photo()) photo.Save(file, ImageFormat.Png);
                var json = new JavaScriptSerializer();
                // Both panels use the same settings file path, and the second receives only what
                // the first captured.
                using (var first = new ImageConverterPanel(Path.Combine(folder, "conversor.json")))
                using (var second = new ImageConverterPanel(Path.Combine(folder, "conversor.json")))
                {
                    var settings = first.LastSettings();
                    settings["formato"] = ConversionSettings.FormatJpeg; settings["redimensionar"] = true; settings["largura"] = 640; settings["ajuste"] = ConversionSettings.FitCrop;
                    settings["foco_x"] = 0.25; settings["limite"] = 9; settings["limite_kb"] = 300; settings["fundo"] = ConversionSettings.BackgroundCustom; settings["cor_fundo"] = "#336699";
                    settings["textos"] = new[] { new Dictionary<string, object> { { "texto", "Olá" }, { "tamanho", 0.2 }, { "cor", "#FF0000" }, { "x", 0.3 }, { "y", 0.7 } } };
                    settings["imagens"] = new[] { new Dictionary<string, object> { { "arquivo", file } } };
                    // The serializer round trip turns the typed arrays into ArrayList and nested
                    // Dictionary<string, object>, the shapes JavaScriptSerializer gives when
                    // settings come back from JSON text.
                    first.Open(json.Deserialize<Dictionary<string, object>>(json.Serialize(settings)));
                    var captured = first.CaptureSettings();
                    // The one image path set above must survive Open, and largura must come back
                    // as the int 640.
                    Assert.Equal(1, ((System.Collections.IList)captured["imagens"]).Count);
                    Assert.Equal(640, captured["largura"]);
                    second.Open(json.Deserialize<Dictionary<string, object>>(json.Serialize(captured)));
                    // Comparing the serialized text checks every key and nested value at once, so
                    // a second Open and capture must reproduce the first capture exactly.
                    Assert.Equal(json.Serialize(captured), json.Serialize(second.CaptureSettings()));
                    // The reopened panel can produce a thumbnail from the settings it received.
                    Assert.NotNull(second.Thumbnail());
                }
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
