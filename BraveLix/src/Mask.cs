/*
 * Holds a binary raster in row-major order and builds smoothing, morphology, hole filling,
 * distance and sampling operations on it. Most operations share Region, a 4-connected flood fill
 * that marks a caller-owned seen array, so callers can sweep the grid once and visit each
 * component exactly once. Some methods change Data in place (Smooth, RemoveSmall, FillSmallHoles,
 * KeepLargest, JoinDiagonals), while others return a new Mask or a float field. The float fields
 * come from Coverage or Chamfer; they share the W*H row-major layout and are read back through
 * Sample, SampleCurve or SampleField.
 */
namespace BraveLix {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed class Mask {
        public readonly int W;
        public readonly int H;
        /// <summary>
        /// Cell (x, y) is stored at index y * W + x; both the float fields and the cell indices
        /// used elsewhere share this layout.
        /// </summary>
        public readonly bool[] Data;

        public Mask(int w, int h) {
            this.W = w;
            this.H = h;
            this.Data = new bool[w * h];
        }

        public bool At(int x, int y) {
            // Anything outside the frame reads as unset, so Offset, Smooth and JoinDiagonals treat
            // the outside as background.
            return x >= 0 && y >= 0 && x < this.W && y < this.H && this.Data[y * this.W + x];
        }

        public Mask Copy() {
            var copy = new Mask(this.W, this.H);
            this.Data.CopyTo(copy.Data, 0);
            return copy;
        }

        /// <summary>Turns the mask into fractional coverage with a weighted 3x3 blur, repeated
        /// passes times; the frame border keeps its hard values.</summary>
        public float[] Coverage(int passes) {
            // The kernel is the outer product of 1-2-1 with itself (4 centre, 2 edges, 1 corners,
            // sum 16), so a uniform area keeps its value. Border cells are never written in either
            // buffer, and both buffers start with the same border values, so swapping keeps the
            // border hard. With passes 0 the plain 0/1 values are returned.
            var cur = this.Data.Select(on => on ? 1f : 0f).ToArray();
            var next = (float[])cur.Clone();
            for (var p = 0; p < passes; p++) {
                for (var y = 1; y < this.H - 1; y++) {
                    for (var x = 1; x < this.W - 1; x++) {
                        var i = y * this.W + x;
                        next[i] = (cur[i] * 4 + (cur[i - 1] + cur[i + 1] + cur[i - this.W] + cur[i + this.W]) * 2 +
                                   cur[i - this.W - 1] + cur[i - this.W + 1] + cur[i + this.W - 1] + cur[i + this.W + 1]) / 16f;
                    }
                }
                // Swapping instead of copying is enough because every interior cell of next is
                // rewritten on the following pass.
                var t = cur;
                cur = next;
                next = t;
            }
            return cur;
        }

        /// <summary>
        /// Samples at cell corners with no half-cell shift: integer coordinates return the stored
        /// value exactly. Example: x = 2.25, y = 3.5 mixes columns 2 and 3 with weights 0.75 and
        /// 0.25, then rows 3 and 4 equally. Points where the 2x2 block would leave the frame return
        /// 0 rather than being clamped.
        /// </summary>
        public static double Sample(float[] values, int w, int h, double x, double y) {
            if (x < 0 || y < 0 || x >= w - 1 || y >= h - 1) {
                return 0;
            }
            var x0 = (int)x;
            var y0 = (int)y;
            var i = y0 * w + x0;
            var fx = x - x0;
            var fy = y - y0;
            return (values[i] * (1 - fx) + values[i + 1] * fx) * (1 - fy) +
                   (values[i + w] * (1 - fx) + values[i + w + 1] * fx) * fy;
        }

        private static double Cubic(double a, double b, double c, double d, double t) {
            // Catmull-Rom segment between b and c: t = 0 gives b and t = 1 gives c, while a and d
            // only shape the slopes.
            return b + 0.5 * t * (c - a + t * (2 * a - 5 * b + 4 * c - d + t * (3 * (b - c) + d - a)));
        }

        /// <summary>Catmull-Rom bicubic over the coverage, falling back to bilinear at the frame
        /// border.</summary>
        public static double SampleCurve(float[] values, int w, int h, double x, double y) {
            // The 4x4 stencil spans x0-1 to x0+2, so x must lie in [1, w-2) for every index to
            // stay inside the frame.
            if (x < 1 || y < 1 || x >= w - 2 || y >= h - 2) {
                return Sample(values, w, h, x, y);
            }
            var x0 = (int)x;
            var y0 = (int)y;
            var i = y0 * w + x0;
            var fx = x - x0;
            var fy = y - y0;
            var c0 = Cubic(values[i - w - 1], values[i - w], values[i - w + 1], values[i - w + 2], fx);
            var c1 = Cubic(values[i - 1], values[i], values[i + 1], values[i + 2], fx);
            var c2 = Cubic(values[i + w - 1], values[i + w], values[i + w + 1], values[i + w + 2], fx);
            var c3 = Cubic(values[i + 2 * w - 1], values[i + 2 * w], values[i + 2 * w + 1], values[i + 2 * w + 2], fx);
            // The four row curves are interpolated first along x and then combined along y with
            // the same cubic.
            return Cubic(c0, c1, c2, c3, fy);
        }

        /// <summary>Grow (positive) or shrink (negative) by a disk of radius |pixels|.</summary>
        public Mask Offset(int pixels) {
            if (pixels == 0) {
                return this.Copy();
            }
            var result = new Mask(this.W, this.H);
            var disk = new List<Tuple<int, int>>();
            // The disk holds every offset with dx² + dy² <= m². For m = 1 that is the centre plus
            // its 4 neighbours, 5 offsets, so a one-pixel grow is a 4-connected dilation.
            var m = Math.Abs(pixels);
            for (var dy = -m; dy <= m; dy++) {
                for (var dx = -m; dx <= m; dx++) {
                    if (dx * dx + dy * dy <= m * m) {
                        disk.Add(Tuple.Create(dx, dy));
                    }
                }
            }
            var grow = pixels > 0;
            for (var y = 0; y < this.H; y++) {
                for (var x = 0; x < this.W; x++) {
                    var on = this.At(x, y);
                    // Only cells that differ from the target state need the disk search. When
                    // shrinking, out-of-frame offsets read as unset, so foreground within m of the
                    // frame edge is eroded too.
                    if (on != grow) {
                        foreach (var d in disk) {
                            if (this.At(x + d.Item1, y + d.Item2) == grow) {
                                on = grow;
                                break;
                            }
                        }
                    }
                    result.Data[y * this.W + x] = on;
                }
            }
            return result;
        }

        /// <summary>Majority passes: a cell is set when at least 5 cells of its 3x3 neighbourhood
        /// (itself included) are set.</summary>
        public void Smooth(int passes) {
            for (var pass = 0; pass < passes; pass++) {
                // Counts come from a snapshot, so cells updated earlier in a pass do not affect
                // their neighbours in the same pass. Out-of-frame neighbours count as unset, so a
                // set corner cell has at most 4 set neighbours and is always cleared.
                var copy = this.Copy();
                for (var y = 0; y < this.H; y++) {
                    for (var x = 0; x < this.W; x++) {
                        var count = 0;
                        for (var dy = -1; dy <= 1; dy++) {
                            for (var dx = -1; dx <= 1; dx++) {
                                if (copy.At(x + dx, y + dy)) {
                                    count++;
                                }
                            }
                        }
                        this.Data[y * this.W + x] = count >= 5;
                    }
                }
            }
        }

        /// <summary>
        /// Clears each 4-connected foreground component with fewer than size cells. The shared seen
        /// array keeps a cleared component from being visited again.
        /// </summary>
        public void RemoveSmall(int size) {
            var seen = new bool[this.Data.Length];
            for (var i = 0; i < this.Data.Length; i++) {
                if (this.Data[i] && !seen[i]) {
                    var cells = this.Region(i, seen, true);
                    if (cells.Count < size) {
                        foreach (var c in cells) {
                            this.Data[c] = false;
                        }
                    }
                }
            }
        }

        /// <summary>FillSmallHoles plus a join bridge: after closing the mask by bridge, each small
        /// hole that touches no border is filled together with the empty cells within bridge+1 of
        /// it, provided there are at most 2*bridge*(bridge+1) of those cells.</summary>
        public void FillSmallHoles(int size, int bridge) {
            // Holes that are already small and enclosed are filled first, so the bridge pass only
            // handles holes that are open through narrow gaps.
            this.FillSmallHoles(size);
            if (size <= 0 || bridge <= 0) {
                return;
            }
            var closed = this.Offset(bridge).Offset(-bridge); // MorphologyClose
            var seen = new bool[this.Data.Length];
            var reach = bridge + 1;
            // Candidate budget: bridge 1 gives reach 2 and area 4, and bridge 2 gives reach 3 and
            // area 12. A hole is filled only when the cells it would also take stay within this count.
            var area = 2 * bridge * (bridge + 1);
            var add = new List<int>();
            for (var i = 0; i < this.Data.Length; i++) {
                // Walks 4-connected background components of the closed mask, not of this mask, so
                // gaps the closing sealed already separate the hole from the outside.
                if (closed.Data[i] || seen[i]) {
                    continue;
                }
                var cells = closed.Region(i, seen, false);
                if (cells.Count >= size) {
                    continue;
                }
                var touchesBorder = false;
                var minx = this.W;
                var miny = this.H;
                var maxx = 0;
                var maxy = 0;
                foreach (var c in cells) {
                    var x = c % this.W;
                    var y = c / this.W;
                    // The loop stops at the first border cell, which leaves the bounding box
                    // incomplete, but such holes are skipped anyway.
                    if (x == 0 || y == 0 || x == this.W - 1 || y == this.H - 1) {
                        touchesBorder = true;
                        break;
                    }
                    minx = Math.Min(minx, x);
                    maxx = Math.Max(maxx, x);
                    miny = Math.Min(miny, y);
                    maxy = Math.Max(maxy, y);
                }
                if (touchesBorder) {
                    continue;
                }
                var cellSet = new HashSet<int>(cells);
                var candidates = new List<int>();
                for (var y = Math.Max(0, miny - reach); y <= Math.Min(this.H - 1, maxy + reach); y++) {
                    for (var x = Math.Max(0, minx - reach); x <= Math.Min(this.W - 1, maxx + reach); x++) {
                        var idx = y * this.W + x;
                        // A candidate is a cell that is empty now but set in the closed mask,
                        // which is a gap the closing bridged, and that lies within Euclidean
                        // distance reach of some hole cell.
                        if (this.Data[idx] || !closed.Data[idx]) {
                            continue;
                        }
                        var near = false;
                        for (var dy = -reach; dy <= reach && !near; dy++) {
                            for (var dx = -reach; dx <= reach; dx++) {
                                if (dx * dx + dy * dy <= reach * reach && cellSet.Contains((y + dy) * this.W + (x + dx)) && x + dx >= 0 && x + dx < this.W) {
                                    near = true;
                                    break;
                                }
                            }
                        }
                        if (near) {
                            candidates.Add(idx);
                        }
                    }
                }
                // Changes are collected in add and written after the loop, so every hole is judged
                // against the unchanged Data. A cell shared by two holes is added twice, which is
                // harmless.
                if (candidates.Count <= area) {
                    add.AddRange(cells);
                    add.AddRange(candidates);
                }
            }
            foreach (var i in add) {
                this.Data[i] = true;
            }
        }

        /// <summary>Fill background components touching no border and smaller than `size`
        /// cells.</summary>
        public void FillSmallHoles(int size) {
            // A size of zero or less turns the method off.
            if (size <= 0) {
                return;
            }
            var seen = new bool[this.Data.Length];
            for (var i = 0; i < this.Data.Length; i++) {
                if (!this.Data[i] && !seen[i]) {
                    var cells = this.Region(i, seen, false);
                    if (cells.Count >= size) {
                        continue;
                    }
                    // Components touching the frame edge are treated as open to the outside, even
                    // when they are smaller than size.
                    var touches = cells.Any(c => {
                        var x = c % this.W;
                        var y = c / this.W;
                        return x == 0 || y == 0 || x == this.W - 1 || y == this.H - 1;
                    });
                    if (!touches) {
                        foreach (var c in cells) {
                            this.Data[c] = true;
                        }
                    }
                }
            }
        }

        public float[] Chamfer() {
            var dist = new float[this.W * this.H];
            for (var i = 0; i < dist.Length; i++) {
                var x = i % this.W;
                var y = i / this.W;
                // Background starts at 0 and interior foreground at float.MaxValue. Foreground on
                // the frame edge starts at 1, as if background lay just outside the frame.
                dist[i] = this.Data[i] ? (x == 0 || y == 0 || x == this.W - 1 || y == this.H - 1 ? 1f : float.MaxValue) : 0f;
            }
            // Forward pass over the neighbours already visited (left, up, up-left, up-right), with
            // cost 1 for straight steps and about √2 for diagonal ones. Example: a cell whose only
            // nearby background lies diagonally up-left gets 1.414.
            for (var y = 1; y < this.H; y++) {
                for (var x = 1; x < this.W - 1; x++) {
                    var i = y * this.W + x;
                    if (dist[i] == 0) {
                        continue;
                    }
                    var d = dist[i];
                    d = Math.Min(d, dist[i - 1] + 1);
                    d = Math.Min(d, dist[i - this.W] + 1);
                    d = Math.Min(d, dist[i - this.W - 1] + 1.4142135f);
                    d = Math.Min(d, dist[i - this.W + 1] + 1.4142135f);
                    dist[i] = d;
                }
            }
            // Backward pass over the mirrored neighbours. The first and last columns are skipped
            // in both passes and keep their starting values.
            for (var y = this.H - 2; y >= 0; y--) {
                for (var x = this.W - 2; x > 0; x--) {
                    var i = y * this.W + x;
                    if (dist[i] == 0) {
                        continue;
                    }
                    var d = dist[i];
                    d = Math.Min(d, dist[i + 1] + 1);
                    d = Math.Min(d, dist[i + this.W] + 1);
                    d = Math.Min(d, dist[i + this.W + 1] + 1.4142135f);
                    d = Math.Min(d, dist[i + this.W - 1] + 1.4142135f);
                    dist[i] = d;
                }
            }
            return dist;
        }

        public static double SampleField(float[] f, int w, int h, double x, double y) {
            // The half-cell shift places each value at its cell centre: x = 0.5 returns column 0
            // exactly. Indices are clamped, so x = 0.2 gives x0 = -1 and fx = 0.7, and both taps
            // read column 0.
            x -= 0.5;
            y -= 0.5;
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            Func<int, int, double> at = (i, j) => f[Math.Max(0, Math.Min(h - 1, j)) * w + Math.Max(0, Math.Min(w - 1, i))];
            return (at(x0, y0) * (1 - fx) + at(x0 + 1, y0) * fx) * (1 - fy) +
                   (at(x0, y0 + 1) * (1 - fx) + at(x0 + 1, y0 + 1) * fx) * fy;
        }

        /// <summary>Cells deep enough inside the silhouette to trust as an ink interior: the
        /// stroke width is estimated as twice the median local maximum of this mask's distance
        /// transform, and a cell is kept when its silhouette distance exceeds 1.25 stroke widths
        /// plus one. Specks under 4 cells are dropped.</summary>
        public Mask InteriorInk(float[] silhouetteDistance) {
            var dt = this.Chamfer();
            var maxima = new List<float>();
            for (var y = 1; y < this.H - 1; y++) {
                for (var x = 1; x < this.W - 1; x++) {
                    var i = y * this.W + x;
                    var d = dt[i];
                    // The >= tests also accept plateau cells, so flat ridges add several maxima.
                    // Cells on the frame edge are never tested.
                    if (d >= 1 && d >= dt[i - 1] && d >= dt[i + 1] && d >= dt[i - this.W] && d >= dt[i + this.W]) {
                        maxima.Add(d);
                    }
                }
            }
            maxima.Sort();
            // Taking index Count / 2 picks the upper median for an even count. Example: a median
            // of 1.5 gives strokeW 3 and margin 4.75. With no maxima the width falls back to 2.
            var strokeW = maxima.Count > 0 ? 2 * maxima[maxima.Count / 2] : 2f;
            var margin = strokeW * 1.25 + 1;
            var ink = new Mask(this.W, this.H);
            for (var i = 0; i < this.Data.Length; i++) {
                // silhouetteDistance is indexed with the same row-major layout and must have at
                // least W*H entries.
                ink.Data[i] = this.Data[i] && silhouetteDistance[i] > margin;
            }
            ink.RemoveSmall(4);
            return ink;
        }

        public void KeepLargest() {
            // OrderByDescending is a stable sort, so when sizes tie, the component found first in
            // row-major order wins. An empty mask ends up cleared, with no component kept.
            var biggest = this.Components().OrderByDescending(c => c.Count).FirstOrDefault();
            Array.Clear(this.Data, 0, this.Data.Length);
            if (biggest != null) {
                foreach (var c in biggest) {
                    this.Data[c] = true;
                }
            }
        }

        /// <summary>
        /// Components are 4-connected and appear in row-major order of their first cell.
        /// </summary>
        public List<List<int>> Components() {
            var seen = new bool[this.Data.Length];
            var comps = new List<List<int>>();
            for (var i = 0; i < this.Data.Length; i++) {
                if (this.Data[i] && !seen[i]) {
                    comps.Add(this.Region(i, seen, true));
                }
            }
            return comps;
        }

        /// <summary>Everything not reachable from the frame border through background: the
        /// foreground with its enclosed holes filled.</summary>
        public Mask Fill() {
            var seen = new bool[this.Data.Length];
            for (var i = 0; i < this.Data.Length; i++) {
                var x = i % this.W;
                var y = i / this.W;
                // Flood fills from every unset border cell. The fill is 4-connected, so background
                // joined to the outside only through a diagonal counts as enclosed and is filled.
                if ((x == 0 || x == this.W - 1 || y == 0 || y == this.H - 1) && !this.Data[i] && !seen[i]) {
                    this.Region(i, seen, false);
                }
            }
            var f = new Mask(this.W, this.H);
            for (var i = 0; i < this.Data.Length; i++) {
                f.Data[i] = !seen[i];
            }
            return f;
        }

        /// <summary>A filled diagonal pair with empty corners is linked by a foreground cell so
        /// any contour tracer sees one silhouette.</summary>
        public void JoinDiagonals() {
            for (var y = 0; y < this.H - 1; y++) {
                for (var x = 0; x < this.W - 1; x++) {
                    var tl = this.At(x, y);
                    var tr = this.At(x + 1, y);
                    var bl = this.At(x, y + 1);
                    var br = this.At(x + 1, y + 1);
                    // Matches the two diagonal 2x2 patterns and sets the empty top cell of the
                    // pair: the top-right cell when top-left is set, otherwise the top-left cell.
                    // Data changes during the scan, so later windows see cells set earlier.
                    if (tl == br && tr == bl && tl != tr) {
                        this.Data[y * this.W + x + (tl ? 1 : 0)] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first search that uses cells as its own queue. Cells are marked in seen when
        /// they are queued, so each cell is listed once. The caller must pass a start cell whose
        /// value equals target.
        /// </summary>
        private List<int> Region(int start, bool[] seen, bool target) {
            var cells = new List<int> { start };
            seen[start] = true;
            for (var k = 0; k < cells.Count; k++) {
                var i = cells[k];
                var x = i % this.W;
                var y = i / this.W;
                // The x bounds checks keep neighbours from wrapping to the next or previous row.
                if (x > 0) this.Add(i - 1, cells, seen, target);
                if (x + 1 < this.W) this.Add(i + 1, cells, seen, target);
                if (y > 0) this.Add(i - this.W, cells, seen, target);
                if (y + 1 < this.H) this.Add(i + this.W, cells, seen, target);
            }
            return cells;
        }

        private void Add(int i, List<int> cells, bool[] seen, bool target) {
            if (!seen[i] && this.Data[i] == target) {
                seen[i] = true;
                cells.Add(i);
            }
        }
    }
}
