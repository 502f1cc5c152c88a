/*
 * Fills the masked region of a bitmap. It starts from the result of ImageEditing.Inpaint and
 * copies a window around the mask into float RGB arrays. It then builds a pyramid by repeated
 * halving and refines the hole from the coarsest level to the finest, carrying colours and the
 * match field upward between levels. At each level, every 7x7 patch touching the hole seeks a
 * fully known patch through propagation and random search, run in parallel row bands, and hole
 * pixels become a weighted vote of the matched colours. On the finest level, coherent areas take
 * source colours directly and a guided relaxation blends them; only hole pixels are written back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BraveLix
{
    /// <summary>
    /// Reconstrução da região marcada por síntese de padrões em vários níveis: a janela de trabalho
    /// se reduz em pirâmide, e em cada nível cada bloco 7x7 que toca a falha busca a melhor
    /// correspondência fora dela (busca aleatória com propagação). As cores da falha são a média das
    /// correspondências, ponderada pela distância. No último nível a cor se copia da fonte onde a
    /// vizinhança concorda e o resultado se suaviza.
    /// </summary>
    internal static class ImageReconstruct
    {
        private const int R = 3;   // meio lado do bloco 7x7
        private const int P = 2 * R + 1;

        private static Func<float, float> wb;

        /// <summary>
        /// Preenche a falha com o resultado de ImageEditing.Inpaint e a refina pela síntese em vários níveis.
        /// </summary>
        public static Bitmap Reconstruct(Bitmap source, bool[] mask)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Per-stage timings go to the console only when the environment variable
            // BRAVELIX_TEMPO is exactly "1".
            bool verbose = System.Environment.GetEnvironmentVariable("BRAVELIX_TEMPO") == "1";
            // The returned bitmap is the Inpaint result; later steps overwrite only hole pixels
            // inside the window, so every other pixel keeps the value Inpaint gave it.
            Bitmap result = ImageEditing.Inpaint(source, mask);
            if (verbose) Console.WriteLine("    membrana " + stopwatch.ElapsedMilliseconds + " ms");
            int W = source.Width, H = source.Height;
            // Janela de trabalho: a caixa da falha com margem de 1,2 vezes o seu tamanho, no mínimo 48.
            int bx0 = W, by0 = H, bx1 = -1, by1 = -1;
            // Bounding box of the mask, with the index split into x = i % W and y = i / W, so the
            // mask must be row-major with width W.
            for (int i = 0; i < mask.Length; i++)
                if (mask[i])
                {
                    int x = i % W, y = i / W;
                    if (x < bx0) bx0 = x;
                    if (x > bx1) bx1 = x;
                    if (y < by0) by0 = y;
                    if (y > by1) by1 = y;
                }
            // size is the longer side of the box; for a 100x40 box, size = 100, pad = 120, and the
            // window reaches 120 pixels past each side, clipped at the image border.
            int size = Math.Max(bx1 - bx0, by1 - by0) + 1;
            int pad = Math.Max(48, (int)(size * 1.2));
            int ox = Math.Max(0, bx0 - pad), oy = Math.Max(0, by0 - pad);
            int x1 = Math.Min(W - 1, bx1 + pad), y1 = Math.Min(H - 1, by1 + pad);
            int wsz = x1 - ox + 1, hsz = y1 - oy + 1;
            // Level 0 holds the window in window coordinates: three floats per pixel in R, G, B
            // order, plus one hole flag per pixel.
            var l0 = new Level { W = wsz, H = hsz, Img = new float[wsz * hsz * 3], Hole = new bool[wsz * hsz] };
            // Pixels are read and written as 32-bit ARGB ints through a single lock on the result
            // bitmap, which the finally block releases.
            BitmapData data = result.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                int[] rowBuf = new int[wsz];
                for (int y = 0; y < hsz; y++)
                {
                    // One window row is copied at a time; ox * 4 skips to the first window pixel
                    // because each pixel is 4 bytes.
                    Marshal.Copy(IntPtr.Add(data.Scan0, (y + oy) * data.Stride + ox * 4), rowBuf, 0, wsz);
                    for (int x = 0; x < wsz; x++)
                    {
                        int p = rowBuf[x];
                        int o = (y * wsz + x) * 3;
                        // In a 32bpp ARGB int, bits 16-23 are red, 8-15 green and 0-7 blue, which
                        // gives the R, G, B order used in Img.
                        l0.Img[o] = (p >> 16) & 0xFF; l0.Img[o + 1] = (p >> 8) & 0xFF; l0.Img[o + 2] = p & 0xFF;
                        l0.Hole[y * wsz + x] = mask[(y + oy) * W + x + ox];
                    }
                }

                var levels = new List<Level> { l0 };
                while (true)
                {
                    Level c = levels[levels.Count - 1];
                    // Halving stops once the hole's longer side is at most 24 or either dimension
                    // drops below 28, so small holes are solved on level 0 alone.
                    if (HoleSpan(c) <= 24 || c.W < 28 || c.H < 28) break;
                    levels.Add(Down(c));
                }
                int[] nnf = null;
                // Levels run from coarsest to finest. Each finer level first gets its hole colours
                // and initial matches from the level just solved.
                for (int k = levels.Count - 1; k >= 0; k--)
                {
                    Level l = levels[k];
                    if (k < levels.Count - 1)
                    {
                        UpColors(levels[k + 1], l);
                        // If the coarser Synthesize returned null because it had too few source
                        // patches, UpField also returns null, and this level starts from random
                        // matches.
                        nnf = UpField(levels[k + 1], l, nnf);
                    }
                    // The first flag marks the coarsest level, which uses a full-size search
                    // radius and more iterations. The second marks level 0, the only level that
                    // gets direct copying and harmonizing.
                    nnf = Synthesize(l, nnf, k == levels.Count - 1, k == 0);
                    if (verbose) Console.WriteLine("    nível " + k + " (" + l.W + "×" + l.H + ") até " + stopwatch.ElapsedMilliseconds + " ms");
                }
                for (int y = 0; y < hsz; y++)
                {
                    IntPtr address = IntPtr.Add(data.Scan0, (y + oy) * data.Stride + ox * 4);
                    Marshal.Copy(address, rowBuf, 0, wsz);
                    // A row is written back only when it holds at least one hole pixel, which
                    // avoids a copy for rows that are unchanged.
                    bool changed = false;
                    for (int x = 0; x < wsz; x++)
                        if (l0.Hole[y * wsz + x])
                        {
                            int i = (y * wsz + x) * 3;
                            changed = true;
                            // Alpha is kept from the existing pixel, and each channel is rounded
                            // and limited to 0..255 by Clamp.
                            rowBuf[x] = (rowBuf[x] & unchecked((int)0xFF000000))
                                | (Clamp(l0.Img[i]) << 16) | (Clamp(l0.Img[i + 1]) << 8) | Clamp(l0.Img[i + 2]);
                        }
                    if (changed) Marshal.Copy(rowBuf, 0, address, wsz);
                }
            }
            finally
            {
                result.UnlockBits(data);
            }
            return result;
        }

        private static int Clamp(float v)
        {
            // Rounds to the nearest integer inside 0..255; for example 254.6 gives 255, 12.4 gives
            // 12, and -3 gives 0.
            return v < 0f ? 0 : (v > 255f ? 255 : (int)(v + 0.5f));
        }

        /// <summary>
        /// One pyramid level: Img is row-major with three floats per pixel, and Hole is row-major
        /// with one flag per pixel, both W by H.
        /// </summary>
        private sealed class Level { public int W, H; public float[] Img; public bool[] Hole; }

        /// <summary>
        /// Returns the longer side of the hole's bounding box, or 0 when the level has no hole
        /// pixel.
        /// </summary>
        private static int HoleSpan(Level l)
        {
            int minX = l.W, minY = l.H, maxX = -1, maxY = -1;
            for (int i = 0; i < l.Hole.Length; i++)
                if (l.Hole[i])
                {
                    int x = i % l.W, y = i / l.W;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            return maxX < 0 ? 0 : Math.Max(maxX - minX, maxY - minY) + 1;
        }

        /// <summary>Reduz à metade em cada eixo; a cor é a média do bloco 2x2 e a falha marca o bloco que toca a falha.</summary>
        private static Level Down(Level l)
        {
            // Sizes round up, so an odd side of 7 gives 4. The Min on the source indices repeats
            // the last column or row, which is then counted twice in that edge average.
            int w = (l.W + 1) / 2, h = (l.H + 1) / 2;
            var r = new Level { W = w, H = h, Img = new float[w * h * 3], Hole = new bool[w * h] };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float r_ = 0, g = 0, b = 0; int n = 0; bool vazio = false;
                    for (int j = 0; j < 2; j++)
                        for (int i = 0; i < 2; i++)
                        {
                            int xx = Math.Min(l.W - 1, 2 * x + i), yy = Math.Min(l.H - 1, 2 * y + j);
                            int o = (yy * l.W + xx) * 3;
                            r_ += l.Img[o]; g += l.Img[o + 1]; b += l.Img[o + 2]; n++;
                            // A coarse pixel is marked as hole if any of its up to four fine
                            // pixels is hole, so the hole never shrinks when going down.
                            vazio |= l.Hole[yy * l.W + xx];
                        }
                    int s = (y * w + x) * 3;
                    r.Img[s] = r_ / n; r.Img[s + 1] = g / n; r.Img[s + 2] = b / n;
                    r.Hole[y * w + x] = vazio;
                }
            return r;
        }

        /// <summary>Cor inicial da falha no nível fino: interpolação bilinear do nível grosso.</summary>
        private static void UpColors(Level coarse, Level fine)
        {
            for (int y = 0; y < fine.H; y++)
                for (int x = 0; x < fine.W; x++)
                {
                    // Only hole pixels take the interpolated colour; known pixels keep their own
                    // value.
                    if (!fine.Hole[y * fine.W + x]) continue;
                    // Maps the centre of fine pixel x to coarse coordinate (x - 0.5) / 2; for
                    // example x = 5 gives 2.25, so x0 = 2 and dx = 0.25. The upper limit W - 1.001
                    // keeps x0 below the last column.
                    float fx = Math.Max(0, Math.Min(coarse.W - 1.001f, (x - 0.5f) / 2f));
                    float fy = Math.Max(0, Math.Min(coarse.H - 1.001f, (y - 0.5f) / 2f));
                    int x0 = (int)fx, y0 = (int)fy;
                    float dx = fx - x0, dy = fy - y0;
                    int x1 = Math.Min(coarse.W - 1, x0 + 1), y1 = Math.Min(coarse.H - 1, y0 + 1);
                    for (int k = 0; k < 3; k++)
                    {
                        float a = coarse.Img[(y0 * coarse.W + x0) * 3 + k], b = coarse.Img[(y0 * coarse.W + x1) * 3 + k];
                        float c = coarse.Img[(y1 * coarse.W + x0) * 3 + k], d = coarse.Img[(y1 * coarse.W + x1) * 3 + k];
                        fine.Img[(y * fine.W + x) * 3 + k] = (a * (1 - dx) + b * dx) * (1 - dy) + (c * (1 - dx) + d * dx) * dy;
                    }
                }
        }

        /// <summary>
        /// Leva o campo de correspondências do nível grosso ao fino, dobrando as coordenadas da fonte.
        /// </summary>
        private static int[] UpField(Level coarse, Level fine, int[] nnf)
        {
            if (nnf == null) return null;
            var r = new int[fine.W * fine.H];
            for (int y = 0; y < fine.H; y++)
                for (int x = 0; x < fine.W; x++)
                {
                    // Each fine pixel reads the coarse match of its parent pixel (x / 2, y / 2),
                    // clamped for the extra odd row or column.
                    int xc = Math.Min(coarse.W - 1, x / 2), yc = Math.Min(coarse.H - 1, y / 2);
                    int n = nnf[yc * coarse.W + xc];
                    if (n < 0) { r[y * fine.W + x] = -1; continue; }
                    // Doubling the source coordinates and adding the pixel's own parity keeps
                    // sibling pixels matched to adjacent sources. For example, with coarse W = 10
                    // and n = 23 (source 3,2), fine pixel (7,4) maps to source (7,4). The result
                    // may be an invalid source, which Synthesize checks before use.
                    int nx = Math.Min(fine.W - 1, (n % coarse.W) * 2 + (x & 1));
                    int ny = Math.Min(fine.H - 1, (n / coarse.W) * 2 + (y & 1));
                    r[y * fine.W + x] = ny * fine.W + nx;
                }
            return r;
        }

        /// <summary>
        /// Estado compartilhado da busca de correspondências de um nível.
        /// </summary>
        private sealed class MatchJob
        {
            /// <summary>
            /// One instance is shared by all bands of a sweep: the nnf and dist arrays are the live
            /// match field and patch distances that Run reads and updates in place.
            /// </summary>
            public int W, H;
            public float[] img;
            public bool[] valid;
            public List<int> validList;
            public bool[] target;
            public int[] nnf;
            public float[] dist;
            public int searchRadius;
            public bool coarsest;
            /// <summary>
            /// 147 is 7 x 7 patch pixels x 3 channels, so this is the mean squared difference per
            /// channel value.
            /// </summary>
            public float NormalizedDistance(int t) { return dist[t] / 147f; }
        }

        private sealed class SweepRunner
        {
            public int Pass;
            public int Iteration;
            public MatchJob Job;
            public bool forward;
            public int bands;

            public void Run(int band)
            {
                // The seed depends only on iteration, pass and band, so the random choices in each
                // band are fixed for a given input and band count.
                Random rng = new Random(1000 * Iteration + 100 * Pass + band);
                // Rows from 3 to H - 4 are split into bands of nearly equal size; for example,
                // with H = 100 and 4 bands, band 0 covers rows 3-25 and band 1 covers rows 26-49.
                // The 3-pixel frame is skipped because no 7x7 patch fits there.
                int y0 = 3 + (Job.H - 6) * band / bands, y1 = 3 + (Job.H - 6) * (band + 1) / bands;
                for (int yy = y0; yy < y1; yy++)
                {
                    // A backward sweep visits the band bottom to top and right to left, so
                    // propagation then comes from the right and lower neighbours instead of the
                    // left and upper ones.
                    int y = forward ? yy : (y0 + y1 - 1 - yy);
                    for (int xx = 3; xx < Job.W - 3; xx++)
                    {
                        int x = forward ? xx : Job.W - 1 - xx;
                        int t = y * Job.W + x;
                        if (!Job.target[t]) continue;
                        int best = Job.nnf[t]; float bd = Job.dist[t];
                        int dir = forward ? -1 : 1;
                        int nx = x + dir;
                        if (nx >= 3 && nx < Job.W - 3 && Job.target[y * Job.W + nx])
                        {
                            // Propagation: if the neighbour one step back matched source s, this
                            // pixel tries s shifted one step forward, so coherent copied areas
                            // spread along the sweep.
                            int cand = Job.nnf[y * Job.W + nx] - dir;
                            // Only valid sources, whose whole 7x7 patch is known, are accepted;
                            // valid is false in the 3-pixel frame, so a patch never reads outside
                            // the image.
                            if (cand >= 0 && cand < Job.valid.Length && Job.valid[cand])
                            {
                                float d = ImageReconstruct.Distance(Job.img, Job.W, t, cand, bd);
                                if (d < bd) { bd = d; best = cand; }
                            }
                        }
                        int ny = y + dir;
                        if (ny >= 3 && ny < Job.H - 3 && Job.target[ny * Job.W + x])
                        {
                            // Same propagation from the neighbour one row back, shifted one row
                            // forward.
                            int cand = Job.nnf[ny * Job.W + x] - dir * Job.W;
                            if (cand >= 0 && cand < Job.valid.Length && Job.valid[cand])
                            {
                                float d = ImageReconstruct.Distance(Job.img, Job.W, t, cand, bd);
                                if (d < bd) { bd = d; best = cand; }
                            }
                        }
                        int bcx = best % Job.W, bcy = best / Job.W;
                        // Random search around the current best, with the radius halved each time;
                        // a radius of 40 tries radii 40, 20, 10, 5, 2 and 1. The centre moves
                        // whenever a try improves.
                        for (int radius = Job.searchRadius; radius >= 1; radius /= 2)
                        {
                            int cx = bcx + rng.Next(-radius, radius + 1);
                            int cy = bcy + rng.Next(-radius, radius + 1);
                            if (cx < 3 || cy < 3 || cx >= Job.W - 3 || cy >= Job.H - 3) continue;
                            int cand = cy * Job.W + cx;
                            if (!Job.valid[cand]) continue;
                            float d = ImageReconstruct.Distance(Job.img, Job.W, t, cand, bd);
                            if (d < bd) { bd = d; best = cand; bcx = cx; bcy = cy; }
                        }
                        // On finer levels, one in four pixels also tries a source drawn uniformly
                        // from all valid sources, which lets the search leave a poor local area.
                        if (!Job.coarsest && rng.Next(4) == 0)
                        {
                            int cand = Job.validList[rng.Next(Job.validList.Count)];
                            float d = ImageReconstruct.Distance(Job.img, Job.W, t, cand, bd);
                            if (d < bd) { bd = d; best = cand; }
                        }
                        Job.nnf[t] = best; Job.dist[t] = bd;
                    }
                }
            }
        }

        private static void Harmonize(float[] img, int W, int H, bool[] hole, int[] offset)
        {
            // Only hole pixels off the outermost frame are relaxed, so all four neighbours of each
            // one exist. Pixels outside the hole act as fixed boundary values.
            List<int> inside = new List<int>();
            for (int y = 1; y < H - 1; y++)
                for (int x = 1; x < W - 1; x++)
                    if (hole[y * W + x]) inside.Add(y * W + x);
            if (inside.Count == 0) return;
            float[] prior = (float[])img.Clone();
            int[] dirs = { -1, 1, -W, W };
            float[] guide = new float[inside.Count * 3];
            for (int k = 0; k < inside.Count; k++)
            {
                int t = inside[k];
                foreach (int d in dirs)
                {
                    int s = t + d;
                    // A neighbour adds to the guide only when it is also hole and shares the same
                    // valid copy offset, that is, when both pixels came from one coherent copied
                    // area.
                    bool inData = hole[s] && offset[s] == offset[t] && offset[t] != int.MinValue;
                    if (inData)
                        for (int c = 0; c < 3; c++)
                            guide[k * 3 + c] += prior[t * 3 + c] - prior[s * 3 + c];
                }
            }

            int minX = W, minY = H, maxX = 0, maxY = 0;
            foreach (int t in inside)
            {
                int x = t % W, y = t / W;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            // The iteration count is twice the hole's longer side, at least 60 and at most 500 (or
            // 220 above 300000 pixels); a span of 100 gives 200 iterations.
            int iterations = Math.Min(inside.Count > 300000 ? 220 : 500,
                Math.Max(60, 2 * Math.Max(maxX - minX, maxY - minY)));
            // Pixels are split by the parity of x + y. Pixels of one parity only have neighbours
            // of the other parity, so each half can be updated in parallel chunks without reading
            // values being written in the same step.
            int[][] order =
            {
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, inside.Count),
                    k => (inside[k] % W + inside[k] / W) % 2 == 0).ToArray(),
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, inside.Count),
                    k => (inside[k] % W + inside[k] / W) % 2 == 1).ToArray()
            };
            int chunks = Math.Max(1, Environment.ProcessorCount * 2);
            for (int iteration = 0; iteration < iterations; iteration++)
                foreach (int[] part in order)
                    Parallel.For(0, chunks, delegate (int chunk)
                    {
                        int begin = part.Length * chunk / chunks, end = part.Length * (chunk + 1) / chunks;
                        for (int k = begin; k < end; k++)
                        {
                            int j = part[k], t = inside[j], i = t * 3;
                            for (int c = 0; c < 3; c++)
                            {
                                float mean = img[(t - 1) * 3 + c] + img[(t + 1) * 3 + c]
                                    + img[(t - W) * 3 + c] + img[(t + W) * 3 + c] + guide[j * 3 + c];
                                // Over-relaxed Gauss-Seidel with factor 1.9: each pixel moves past
                                // the value given by its neighbour average plus a quarter of the
                                // guide. This drives the hole toward the solution of a discrete
                                // Poisson equation.
                                img[i + c] += 1.9f * (mean * 0.25f - img[i + c]);
                            }
                        }
                    });
        }

        private static float Distance(float[] img, int W, int t, int s, float limit)
        {
            float d = 0;
            // Both t and s are patch centres that must lie at least R from every edge, since
            // indexing assumes whole rows of seven pixels.
            int tx = t % W, ty = t / W, sx = s % W, sy = s / W;
            for (int j = -R; j <= R; j++)
            {
                int a = ((ty + j) * W + tx - R) * 3, b = ((sy + j) * W + sx - R) * 3;
                for (int k = 0; k < P * 3; k++)
                {
                    float dt = img[a + k] - img[b + k];
                    d += dt * dt;
                }
                // Checking after each patch row stops early once the sum reaches the caller's best
                // distance. The partial sum returned is then never below the limit, so a caller's
                // d < bd test stays correct.
                if (d >= limit) return d;
            }
            return d;
        }

        /// <summary>Preenche a falha de um nível por correspondência de blocos e devolve o campo de correspondências.</summary>
        private static int[] Synthesize(Level l, int[] init, bool coarsest, bool finest)
        {
            int w = l.W, h = l.H;
            float[] img = l.Img;
            bool[] hole = l.Hole;
            // Imagem integral da falha, para contar os pontos da falha em cada bloco.
            int[] integral = new int[(w + 1) * (h + 1)];
            // integral holds, at (y + 1, x + 1), the number of hole pixels in the rectangle from
            // (0,0) to (x,y). This lets any 7x7 count be found with four lookups.
            for (int y = 0; y < h; y++)
            {
                int row = 0;
                for (int x = 0; x < w; x++)
                {
                    row += hole[y * w + x] ? 1 : 0;
                    integral[(y + 1) * (w + 1) + x + 1] = integral[y * (w + 1) + x + 1] + row;
                }
            }

            bool[] valid = new bool[w * h];
            List<int> validList = new List<int>();
            for (int y = R; y < h - R; y++)
                for (int x = R; x < w - R; x++)
                {
                    int missing = integral[(y + R + 1) * (w + 1) + x + R + 1] - integral[(y - R) * (w + 1) + x + R + 1]
                        - integral[(y + R + 1) * (w + 1) + x - R] + integral[(y - R) * (w + 1) + x - R];
                    // Patches with no hole pixel are valid sources; validList holds the same
                    // positions so a random source can be drawn directly.
                    if (missing == 0) { valid[y * w + x] = true; validList.Add(y * w + x); }
                }
            // With fewer than 20 sources the level is left with its current colours, and null
            // tells the next finer level to start from random matches.
            if (validList.Count < 20) return null;
            bool[] target = new bool[w * h];
            List<int> targets = new List<int>();
            for (int y = R; y < h - R; y++)
                for (int x = R; x < w - R; x++)
                {
                    int missing = integral[(y + R + 1) * (w + 1) + x + R + 1] - integral[(y - R) * (w + 1) + x + R + 1]
                        - integral[(y + R + 1) * (w + 1) + x - R] + integral[(y - R) * (w + 1) + x - R];
                    // Targets are patch centres whose window touches the hole. A target's centre
                    // may itself be a known pixel, which the finest-level copy step checks.
                    if (missing > 0) { target[y * w + x] = true; targets.Add(y * w + x); }
                }
            if (targets.Count == 0) return init;

            int[] nnf = new int[w * h];
            float[] dist = new float[w * h];
            Random rng = new Random(17);
            for (int i = 0; i < nnf.Length; i++) nnf[i] = -1;
            foreach (int t in targets)
            {
                // An inherited match is kept only if it is a valid source at this level; otherwise
                // a random source is drawn from a generator with a fixed seed.
                int s = init != null && init[t] >= 0 && init[t] < valid.Length && valid[init[t]]
                    ? init[t] : validList[rng.Next(validList.Count)];
                nnf[t] = s;
                dist[t] = Distance(img, w, t, s, float.MaxValue);
            }
            int n = targets.Count;
            // More targets mean fewer iterations: under 20000 targets it runs 12 on the coarsest
            // level and 7 on others, then 5, 3 or 1 as the count grows. Above 400000 targets there
            // is also only one pass.
            int iterations = n < 20000 ? (coarsest ? 12 : 7)
                : (n < 120000 ? 5 : (n < 400000 ? 3 : 1));
            int passes = n < 400000 ? 2 : 1;
            // The coarsest level searches the whole level. Finer levels use a sixth of the longer
            // side, at least 10; for a 300x200 level this gives 50.
            int searchRadius = coarsest ? Math.Max(w, h) : Math.Max(10, Math.Max(w, h) / 6);

            MatchJob job = new MatchJob { W = w, H = h, img = img, valid = valid, validList = validList,
                target = target, nnf = nnf, dist = dist, searchRadius = searchRadius, coarsest = coarsest };

            for (int iteration = 0; iteration < iterations; iteration++)
            {
                for (int pass = 0; pass < passes; pass++)
                {
                    // Varreduras alternadas em bandas de linhas, em paralelo; cada banda usa um gerador próprio.
                    SweepRunner runner = new SweepRunner { Pass = pass, Iteration = iteration, Job = job,
                        forward = ((iteration * passes + pass) & 1) == 0, bands = Math.Max(1, Math.Min(Environment.ProcessorCount * 2, h / 16)) };
                    Parallel.For(0, runner.bands, delegate (int band) { runner.Run(band); });
                }
                // Escala do peso: o quartil inferior das distâncias normalizadas, no mínimo 4.
                float limit = Math.Max(4f, System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(targets, t => job.NormalizedDistance(t)), v => v).ToArray()[System.Math.Min(targets.Count - 1, targets.Count / 4)]);
                float[] accum = new float[w * h * 3];
                float[] weight = new float[w * h];
                foreach (int t in targets)
                {
                    int s = nnf[t];
                    if (s < 0) continue;
                    float dn = dist[t] / 147f;
                    // The weight falls off with match distance: with limit 4 and a normalized
                    // distance of 8, the weight is exp(-1), about 0.37. The added 1e-6 keeps a
                    // covered pixel's weight total above zero.
                    float cor_a = (float)Math.Exp(-dn / (2f * limit)) + 1e-6f;
                    int tx = t % w, ty = t / w, sx = s % w, sy = s / w;
                    for (int oj = -R; oj <= R; oj++)
                        for (int oi = -R; oi <= R; oi++)
                        {
                            int d = (ty + oj) * w + tx + oi;
                            // Each target patch votes its source's colours onto every hole pixel
                            // in its 7x7 window; known pixels are never changed.
                            if (!hole[d]) continue;
                            int o = ((sy + oj) * w + sx + oi) * 3;
                            accum[d * 3] += cor_a * img[o]; accum[d * 3 + 1] += cor_a * img[o + 1]; accum[d * 3 + 2] += cor_a * img[o + 2];
                            weight[d] += cor_a;
                        }
                }
                // Hole pixels that no patch covered keep their previous colour.
                for (int d = 0; d < w * h; d++)
                    if (hole[d] && weight[d] > 0f)
                    {
                        img[d * 3] = accum[d * 3] / weight[d];
                        img[d * 3 + 1] = accum[d * 3 + 1] / weight[d];
                        img[d * 3 + 2] = accum[d * 3 + 2] / weight[d];
                    }
                // After voting changes the colours, every stored distance is computed again in
                // full so the next iteration compares against current values.
                foreach (int t in targets) dist[t] = Distance(img, w, t, nnf[t], float.MaxValue);
            }
            // No último nível, onde a vizinhança 5x5 inteira está na falha com o mesmo deslocamento,
            // a cor se copia da fonte; depois o resultado se suaviza.
            if (finest)
            {
                // Decisions read img while writes go to a copy, so copying one pixel does not
                // affect the test for its neighbours.
                float[] lit = (float[])img.Clone();
                // Deslocamento da correspondência de cada ponto; int.MinValue onde não há.
                int[] off = new int[w * h];
                for (int i = 0; i < off.Length; i++) off[i] = int.MinValue;
                foreach (int t in targets) if (nnf[t] >= 0) off[t] = nnf[t] - t;
                foreach (int t in targets)
                {
                    int s = nnf[t];
                    if (!hole[t] || s < 0) { continue; }
                    int tx = t % w, ty = t / w;
                    bool edge = false;
                    for (int dy = -2; dy <= 2 && !edge; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int ny = ty + dy, nx = tx + dx;
                            if (ny < 0 || nx < 0 || ny >= h || nx >= w) continue;
                            int d = ny * w + nx;
                            // A neighbour outside the hole, or with a different offset, marks the
                            // pixel as edge; an edge pixel keeps its voted colour. Neighbours
                            // beyond the level border are ignored.
                            if (!hole[d] || off[d] != off[t]) { edge = true; break; }
                        }
                    int o = s * 3;
                    if (!edge) { lit[t * 3] = img[o]; lit[t * 3 + 1] = img[o + 1]; lit[t * 3 + 2] = img[o + 2]; }
                }
                Array.Copy(lit, img, img.Length);
                // The offsets decide which neighbours form coherent areas for the guide in
                // Harmonize.
                Harmonize(img, w, h, hole, off);
            }
            // The match field is returned so the caller can scale it up as the starting field for
            // the next finer level.
            return nnf;
        }
    }
}
