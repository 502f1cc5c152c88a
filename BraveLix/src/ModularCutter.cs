/*
 * Splits an RGB image into flat colour regions and builds one cutter solid per region. Pixels are
 * packed into 0xRRGGBB ints, and a palette of up to 20 colours, white first, is built from
 * frequent coarse colour buckets. Every pixel is snapped to its nearest palette colour, and
 * 4-connected same-colour regions are flood-filled. Regions that touch the image border or are too
 * small are dropped. The rest are scaled so their combined horizontal span equals width and passed
 * to Solid.Generate, largest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveLix
{
    /// <summary>Generates a separate cutter from every flat color region of an illustration.</summary>
    internal static class ModularCutter
    {
        /// <summary>
        /// Squared RGB distance between packed colours; white against black gives 3*255² = 195075.
        /// </summary>
        private static int Distance(int a, int b)
        {
            int dr = (a >> 16) - (b >> 16), dg = ((a >> 8) & 255) - ((b >> 8) & 255), db = (a & 255) - (b & 255);
            return dr * dr + dg * dg + db * db;
        }

        public static List<Solid> Generate(byte[] rgb, int w, int h, double width, double baseHeight,
            double height, double wall, double smooth, CutterOptions options)
        {
            var colors = new int[w * h];
            for (int i = 0; i < colors.Length; i++) colors[i] = rgb[i * 3] << 16 | rgb[i * 3 + 1] << 8 | rgb[i * 3 + 2];
            var palette = new List<int> { 0xFFFFFF };
            // Buckets by the top three bits of each channel. A bucket needs at least max(18,
            // pixels/420) members, and the most frequent buckets come first.
            foreach (var group in colors.GroupBy(c => c & 0x00E0E0E0)
                .Where(g => g.Count() >= Math.Max(18, colors.Length / 420))
                .OrderByDescending(g => g.Count()))
            {
                int sample = (int)group.Average(c => c >> 16) << 16 |
                    (int)group.Average(c => (c >> 8) & 255) << 8 |
                    (int)group.Average(c => c & 255);
                // A bucket's average joins the palette only if it is more than 1600 (squared) from
                // every entry, white included, so averages close to white are not added.
                if (palette.All(c => Distance(c, sample) > 1600)) palette.Add(sample);
                if (palette.Count == 20) break;
            }
            // OrderBy is stable, so on a tie the earlier palette entry wins.
            var quantized = colors.Select(c => palette.OrderBy(p => Distance(c, p)).First()).ToArray();
            var seen = new bool[quantized.Length];
            var colorGroups = new List<List<int>>();
            for (int start = 0; start < quantized.Length; start++)
            {
                if (seen[start]) continue;
                var group = new List<int> { start }; seen[start] = true;
                bool backgroundLike = false;
                for (int at = 0; at < group.Count; at++)
                {
                    int i = group[at], x = i % w, y = i / w;
                    // One pixel on the image edge marks the whole region as background-like.
                    if (x == 0 || y == 0 || x == w - 1 || y == h - 1) backgroundLike = true;
                    int[] next = { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 };
                    foreach (int n in next)
                        if (n >= 0 && !seen[n] && quantized[n] == quantized[start])
                        { seen[n] = true; group.Add(n); }
                }
                if (!backgroundLike && group.Count >= Math.Max(18, quantized.Length / 600)) colorGroups.Add(group);
            }
            if (colorGroups.Count == 0) throw new InvalidOperationException("Use uma ilustração com áreas de cor bem definidas sobre fundo branco ou transparente.");
            if (colorGroups.Count > 40) throw new InvalidOperationException("Simplifique as cores da imagem para gerar até 40 cortadores.");
            int minX = colorGroups.Min(c => c.Min(i => i % w)), maxX = colorGroups.Max(c => c.Max(i => i % w));
            // Millimetres per pixel across the span of all kept regions; example: width 60 over x
            // 10..129 (120 px) gives 0.5.
            double pixel = width / (maxX - minX + 1);
            // Changes the caller's options object, not a copy.
            options.CutterOnly = true;
            var output = new List<Solid>();
            foreach (var region in colorGroups.OrderByDescending(c => c.Count))
            {
                double regionSize = (region.Max(i => i % w) - region.Min(i => i % w) + 1) * pixel;
                // Regions narrower than 2 after scaling are skipped, which can leave output empty.
                if (regionSize < 2) continue;
                var mask = new Mask(w, h);
                foreach (int i in region) mask.Data[i] = true;
                var cutter = Solid.Generate(mask, regionSize, baseHeight, height, wall, false, false,
                    false, 20, 28, 0, 1, 1, 4, 0.3, 0, 0, .45, false, 0, 0, smooth, options, 0, 0)[0];
                cutter.Name = "cortador-" + (output.Count + 1).ToString("00") + "-" + quantized[region[0]].ToString("X6");
                output.Add(cutter);
            }
            if (output.Count == 0) throw new InvalidOperationException("Aumente a largura para gerar cortadores com pelo menos 2 mm.");
            return output;
        }
    }
}
