using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BraveLix
{
    internal static class ImageEditing
    {
        /// <summary>
        /// A new bitmap of the same size whose marked pixels (mask row-major, true = hole) are filled
        /// smoothly from the colours around them; every other pixel is copied unchanged. Rings are
        /// first filled from the outside in with the mean of their known neighbours, then relaxed
        /// toward the harmonic (Laplace) solution. Pixels past the border simply don't count as
        /// neighbours, so holes that touch it fill too.
        /// </summary>
        public static Bitmap Inpaint(Bitmap source, bool[] mask)
        {
            int w = source.Width, h = source.Height;
            var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(result)) { g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(source, 0, 0, w, h); }
            var data = result.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new int[w * h];
                for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * w, w);
                var hole = new List<int>();
                for (int i = 0; i < pixels.Length; i++) if (mask[i]) hole.Add(i);
                // All hole and nothing known: there is nothing to fill from.
                if (hole.Count == 0 || hole.Count == pixels.Length) return result;
                var channels = new float[pixels.Length * 4];
                for (int i = 0; i < pixels.Length; i++) for (int c = 0; c < 4; c++) channels[i * 4 + c] = (pixels[i] >> (8 * c)) & 255;
                var known = new bool[pixels.Length];
                for (int i = 0; i < pixels.Length; i++) known[i] = !mask[i];
                Func<int, int, int> neighbour = (i, d) =>
                {
                    int x = i % w, y = i / w;
                    if (d == 0) return x > 0 ? i - 1 : -1;
                    if (d == 1) return x < w - 1 ? i + 1 : -1;
                    if (d == 2) return y > 0 ? i - w : -1;
                    return y < h - 1 ? i + w : -1;
                };
                // Onion peel: each pass fills the hole pixels that touch a known one.
                var left = hole;
                while (left.Count > 0)
                {
                    var ring = new List<int>(); var rest = new List<int>();
                    foreach (int i in left)
                    {
                        bool touches = false;
                        for (int d = 0; d < 4 && !touches; d++) { int n = neighbour(i, d); touches = n >= 0 && known[n]; }
                        (touches ? ring : rest).Add(i);
                    }
                    foreach (int i in ring)
                    {
                        var sum = new float[4]; int count = 0;
                        for (int d = 0; d < 4; d++) { int n = neighbour(i, d); if (n < 0 || !known[n]) continue; count++; for (int c = 0; c < 4; c++) sum[c] += channels[n * 4 + c]; }
                        for (int c = 0; c < 4; c++) channels[i * 4 + c] = sum[c] / count;
                    }
                    foreach (int i in ring) known[i] = true;
                    left = rest;
                }
                // Over-relaxed Gauss–Seidel toward the average of the neighbours inside the image.
                int iterations = Math.Max(40, Math.Min(400, (int)Math.Sqrt(hole.Count) * 3));
                for (int pass = 0; pass < iterations; pass++)
                    foreach (int i in hole)
                    {
                        var sum = new float[4]; int count = 0;
                        for (int d = 0; d < 4; d++) { int n = neighbour(i, d); if (n < 0) continue; count++; for (int c = 0; c < 4; c++) sum[c] += channels[n * 4 + c]; }
                        for (int c = 0; c < 4; c++) channels[i * 4 + c] += 1.8f * (sum[c] / count - channels[i * 4 + c]);
                    }
                foreach (int i in hole)
                {
                    int value = 0;
                    for (int c = 0; c < 4; c++) value |= (int)Math.Max(0, Math.Min(255, Math.Round(channels[i * 4 + c]))) << (8 * c);
                    pixels[i] = value;
                }
                for (int y = 0; y < h; y++) Marshal.Copy(pixels, y * w, data.Scan0 + y * data.Stride, w);
                return result;
            }
            finally { result.UnlockBits(data); }
        }

        /// <summary>
        /// Draws each text in place, centred on its relative position, with a dark or light
        /// outline that sets it off from what lies behind.
        /// </summary>
        public static void DrawTexts(Bitmap layer, ImageText[] texts)
        {
            using (var g = Graphics.FromImage(layer))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (var text in texts)
                {
                    if (text == null || string.IsNullOrWhiteSpace(text.Text)) continue;
                    float size = (float)Math.Max(1, text.Size * layer.Height);
                    using (var path = new GraphicsPath())
                    using (var family = Family(text.Font))
                    {
                        var style = text.Bold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
                        path.AddString(text.Text, family, (int)style, size, new PointF(0, 0), StringFormat.GenericTypographic);
                        var bounds = path.GetBounds();
                        if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                        using (var move = new Matrix())
                        {
                            move.Translate((float)(text.X * layer.Width) - (bounds.Left + bounds.Width / 2), (float)(text.Y * layer.Height) - (bounds.Top + bounds.Height / 2));
                            path.Transform(move);
                        }
                        if (text.Outline)
                        {
                            bool light = text.Color.GetBrightness() > 0.5f;
                            using (var pen = new Pen(light ? Color.FromArgb(200, 0, 0, 0) : Color.FromArgb(200, 255, 255, 255), Math.Max(1, size * 0.08f)) { LineJoin = LineJoin.Round })
                                g.DrawPath(pen, path);
                        }
                        using (var fill = new SolidBrush(text.Color)) g.FillPath(fill, path);
                    }
                }
            }
        }

        private static FontFamily Family(string name)
        {
            try { return new FontFamily(name); }
            catch (ArgumentException) { return new FontFamily(System.Drawing.Text.GenericFontFamilies.SansSerif); }
        }
    }
}
