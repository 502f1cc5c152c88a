/*
 * Traces contour lines through a mask's coverage grid with marching squares and chains the
 * crossing points into closed loops. Each loop is then resampled and Gaussian-smoothed.
 * ContourDistance turns such loops into a signed distance grid with a finer node spacing. Trace
 * fills two dictionaries keyed by grid-edge id, one for crossing positions and one for adjacency,
 * and walks the adjacency into loops only after every cell is done. Grid values are positive
 * inside and negative outside, capped in size at the band width, and inside is decided by even-odd
 * parity or by nonzero winding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveLix
{
    internal struct ContourPoint
    {
        public readonly double X, Y;
        public ContourPoint(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Linear interpolation: t = 0 gives a and t = 1 gives b; values outside 0..1 extrapolate.
        /// </summary>
        public static ContourPoint Blend(ContourPoint a, ContourPoint b, double t)
        { return new ContourPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }
        public double Distance(ContourPoint b) { double dx = X - b.X, dy = Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
    }

    internal static class Contours
    {
        /// <summary>
        /// Returns only closed loops: chains that end at a crossing with a single link (at the grid
        /// border) are dropped, as are loops under three points. Sample x sits at coordinate x +
        /// 0.5, so sample centres fall on half units.
        /// </summary>
        public static List<ContourPoint[]> Trace(Mask mask, double smoothing)
        {
            // Maps an edge id to the ids it is joined to; an edge shared by two cells gets the
            // same id from both, so it collects at most two links.
            var links = new Dictionary<int, List<int>>();
            // Crossing position per edge id; the neighbouring cell that shares the edge writes the
            // same value again.
            var points = new Dictionary<int, ContourPoint>();
            var coverage = mask.Coverage(1);
            int coverageWidth = mask.W;
            var crossings = new int[4];
            int crossingCount, top, right, bottom, left;
            bool joinTopRight;
            double topLeft, topRight, bottomRight, bottomLeft;
            // Contour level; a sample counts as above it only when its coverage is strictly
            // greater.
            const double level = 0.407;
            for (int y = 0; y < mask.H - 1; y++)
                for (int x = 0; x < coverageWidth - 1; x++)
                {
                    // Edge ids: the edge from sample index to its right neighbour is 2*index and
                    // the edge to the sample below is 2*index+1, so top = 2*index, right =
                    // 2*(index+1)+1, bottom = 2*(index+W) and left = 2*index+1.
                    int index = y * coverageWidth + x;
                    crossingCount = 0;
                    // Crossings are interpolated linearly along each edge.
                    topLeft = coverage[index]; topRight = coverage[index + 1];
                    bottomRight = coverage[index + 1 + coverageWidth]; bottomLeft = coverage[index + coverageWidth];
                    // Example: topLeft 0.2, topRight 0.6 gives (0.407-0.2)/(0.6-0.2) = 0.5175, so
                    // the point lands at x + 1.0175. The two corners lie on opposite sides of the
                    // level, so the divisor is never zero.
                    if ((topLeft > level) != (topRight > level))
                    { top = 2 * index; crossings[crossingCount++] = top; points[top] = new ContourPoint(x + 0.5 + (level - topLeft) / (topRight - topLeft), y + 0.5); }
                    if ((topRight > level) != (bottomRight > level))
                    { right = 2 * (index + 1) + 1; crossings[crossingCount++] = right; points[right] = new ContourPoint(x + 1.5, y + 0.5 + (level - topRight) / (bottomRight - topRight)); }
                    if ((bottomLeft > level) != (bottomRight > level))
                    { bottom = 2 * (index + coverageWidth); crossings[crossingCount++] = bottom; points[bottom] = new ContourPoint(x + 0.5 + (level - bottomLeft) / (bottomRight - bottomLeft), y + 1.5); }
                    if ((topLeft > level) != (bottomLeft > level))
                    { left = 2 * index + 1; crossings[crossingCount++] = left; points[left] = new ContourPoint(x + 0.5, y + 0.5 + (level - topLeft) / (bottomLeft - topLeft)); }
                    // A cell has 0, 2 or 4 crossings, which crossings holds in top, right, bottom,
                    // left order.
                    if (crossingCount == 2) Link(links, crossings[0], crossings[1]);
                    // Saddle cell: the four-corner average decides whether the diagonal holding
                    // topLeft joins through the centre. If it does, top pairs with right and
                    // bottom with left, cutting off the other two corners. Otherwise top pairs
                    // with left and bottom with right.
                    if (crossingCount == 4)
                    {
                        joinTopRight = topLeft > level == (topLeft + topRight + bottomRight + bottomLeft) / 4 > level;
                        Link(links, crossings[0], crossings[joinTopRight ? 1 : 3]);
                        Link(links, crossings[2], crossings[joinTopRight ? 3 : 1]);
                    }
                }
            // Ids visited by any walk, so each loop is emitted once even though the walk can start
            // from any of its ids.
            var used = new HashSet<int>();
            var loops = new List<ContourPoint[]>();
            foreach (int start in links.Keys)
            {
                if (used.Contains(start)) continue;
                int previous = -1, current = start;
                var loop = new List<ContourPoint>();
                // Each step moves to whichever neighbour is not the id just left. The walk stops
                // when an id repeats (normally start again) or at an id without exactly two links.
                while (used.Add(current))
                {
                    loop.Add(points[current]);
                    var options = links[current];
                    if (options.Count != 2) break;
                    int next = options[0] == previous ? options[1] : options[0];
                    previous = current;
                    current = next;
                }
                // A walk that started partway along an open chain or hit a dead end finishes with
                // current != start and is discarded.
                if (current == start && loop.Count >= 3) loops.Add(Smooth(loop, smoothing));
            }
            return loops;
        }

        /// <summary>
        /// Records an undirected link in both directions, creating each list the first time its id
        /// appears.
        /// </summary>
        private static void Link(Dictionary<int, List<int>> links, int a, int b)
        {
            List<int> ar;
            if (!links.TryGetValue(a, out ar)) links.Add(a, ar = new List<int>(2));
            List<int> br;
            if (!links.TryGetValue(b, out br)) links.Add(b, br = new List<int>(2));
            ar.Add(b); br.Add(a);
        }

        /// <summary>
        /// Resamples the closed loop at even arc-length spacing of about 0.55 units (at least 8
        /// samples), then blurs it with a circular Gaussian whose sigma converts smoothing from
        /// length units into samples. Example: perimeter 11 gives ceil(20) = 20 samples; smoothing
        /// 3 gives 3*20/11 ≈ 5.45, clamped to 20*0.065 = 1.3, so the radius is ceil(3.51) = 4 and
        /// the kernel has 9 taps.
        /// </summary>
        private static ContourPoint[] Smooth(List<ContourPoint> loop, double smoothing)
        {
            // lengths[i] is the arc length from loop[0] to loop[i]; the last entry includes the
            // closing edge back to loop[0], so it equals the perimeter.
            var lengths = new double[loop.Count + 1];
            for (int i = 0; i < loop.Count; i++) lengths[i + 1] = lengths[i] + loop[i].Distance(loop[(i + 1) % loop.Count]);
            double perimeter = lengths[loop.Count];
            int samples = Math.Max(8, (int)Math.Ceiling(perimeter / 0.55));
            int edge = 0;
            var dense = new ContourPoint[samples];
            for (int i = 0; i < samples; i++)
            {
                double target = i * perimeter / samples;
                while (edge + 1 < loop.Count && lengths[edge + 1] < target) edge++;
                dense[i] = ContourPoint.Blend(loop[edge], loop[(edge + 1) % loop.Count],
                    (target - lengths[edge]) / Math.Max(1e-5, lengths[edge + 1] - lengths[edge]));
            }
            // A smoothing of 0.01 or less returns the evenly spaced points unblurred.
            if (smoothing <= 0.01) return dense;
            // Sigma is capped at 6.5% of the sample count and kept at least 0.35 samples.
            double sigma = Math.Max(0.35, Math.Min(samples * 0.065, smoothing * samples / perimeter));
            int radius = Math.Max(1, (int)Math.Ceiling(sigma * 2.7));
            var kernel = Enumerable.Range(-radius, radius * 2 + 1)
                .Select(i => Math.Exp(-i * i / (2 * sigma * sigma))).ToArray();
            // Dividing by the sum makes the weights add to one.
            double total = kernel.Sum();
            var smooth = new ContourPoint[samples];
            for (int i = 0; i < samples; i++)
            {
                double x = 0, y = 0;
                for (int j = -radius; j <= radius; j++)
                {
                    // The index wraps in both directions because the loop is closed.
                    var p = dense[(i + j + samples) % samples];
                    double weight = kernel[j + radius] / total;
                    x += p.X * weight; y += p.Y * weight;
                }
                smooth[i] = new ContourPoint(x, y);
            }
            return smooth;
        }
    }

    /// <summary>
    /// Signed distance grid with `oversampling` nodes per unit plus one extra node per axis, so
    /// node (x, y) sits at (x/scale, y/scale) in loop coordinates.
    /// </summary>
    internal sealed class ContourDistance
    {
        public readonly List<Segment> Segments;
        private readonly float[] field;
        private readonly int width, height;
        private readonly double band, scale;

        internal struct Segment
        {
            public readonly ContourPoint A, B;
            public Segment(ContourPoint a, ContourPoint b) { A = a; B = b; }
        }

        private struct Crossing
        {
            public readonly double X;
            public readonly int Direction;
            public Crossing(double x, int direction) { X = x; Direction = direction; }
        }

        /// <summary>
        /// Runs in four steps: collect non-degenerate segments, bin scanline crossings per node
        /// row, keep the minimum squared distance per node, then sweep each row to assign the sign.
        /// band is never below 3, whatever reach is.
        /// </summary>
        public ContourDistance(int w, int h, List<ContourPoint[]> loops, double reach, int oversampling = 2, bool windingFill = false)
        {
            scale = oversampling;
            band = Math.Max(3, reach);
            width = w * oversampling + 1;
            height = h * oversampling + 1;
            var dist = new float[width * height];
            // Nodes farther than band from every fill segment keep band², which becomes ±band
            // after the square root.
            float away = (float)(band * band);
            for (int i = 0; i < dist.Length; i++) dist[i] = away;
            var crossings = new List<Crossing>[height];
            var segments = new List<Segment>();
            foreach (var loop in loops)
                for (int i = 0; i < loop.Length; i++)
                    if (loop[i].Distance(loop[(i + 1) % loop.Length]) > 1e-6)
                        segments.Add(new Segment(loop[i], loop[(i + 1) % loop.Length]));
            Segments = segments;
            foreach (var segment in segments)
            {
                var a = segment.A; var b = segment.B;
                if (Math.Abs(a.Y - b.Y) < 1e-9) continue;
                // Rows are taken half-open, from ceil(minY*scale) to ceil(maxY*scale)-1, so a
                // shared vertex is counted once. Example: a.Y 1.2, b.Y 2.0, scale 2 gives row 3
                // only (y 1.5); row 4 (y 2.0) belongs to the segment starting there.
                int startY = Math.Max(0, (int)Math.Ceiling(Math.Min(a.Y, b.Y) * scale));
                int endY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(a.Y, b.Y) * scale) - 1);
                for (int y = startY; y <= endY; y++)
                {
                    if (crossings[y] == null) crossings[y] = new List<Crossing>();
                    // X is where the segment meets row y/scale; Direction is +1 for segments
                    // heading to larger y and -1 otherwise.
                    crossings[y].Add(new Crossing(a.X + (y / scale - a.Y) * (b.X - a.X) / (b.Y - a.Y),
                        b.Y > a.Y ? 1 : -1));
                }
            }
            // With windingFill, distances are measured only to pieces that separate inside from
            // outside, so edges lying inside overlapping loops add no near-zero distances. The
            // sign still comes from the crossings of all segments.
            var fill = windingFill ? OuterBoundary(segments) : segments;
            foreach (var baseSegment in fill)
            {
                var a = baseSegment.A; var b = baseSegment.B;
                double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
                if (lengthSquared < 1e-12) continue;
                // Box grown by band on each side; nodes beyond it are more than band away along
                // one axis and already hold the cap.
                int left = Math.Max(0, (int)Math.Ceiling((Math.Min(a.X, b.X) - band) * scale));
                int right = Math.Min(width - 1, (int)Math.Floor((Math.Max(a.X, b.X) + band) * scale));
                int top = Math.Max(0, (int)Math.Ceiling((Math.Min(a.Y, b.Y) - band) * scale));
                int bottom = Math.Min(height - 1, (int)Math.Floor((Math.Max(a.Y, b.Y) + band) * scale));
                for (int y = top; y <= bottom; y++)
                {
                    double py = y / scale, ay = py - a.Y;
                    for (int x = left; x <= right; x++)
                    {
                        double px = x / scale, ax = px - a.X;
                        // t is the projection clamped to 0..1, so the nearest point is an endpoint
                        // whenever the node projects past the segment.
                        double t = Math.Max(0, Math.Min(1, (ax * dx + ay * dy) / lengthSquared));
                        double diffX = ax - t * dx, diffY = ay - t * dy;
                        float value = (float)(diffX * diffX + diffY * diffY);
                        int index = y * width + x;
                        if (value < dist[index]) dist[index] = value;
                    }
                }
            }
            field = new float[dist.Length];
            for (int y = 0; y < height; y++)
            {
                var row = crossings[y];
                // Sorting lets a single left-to-right pass count the crossings at or left of each
                // node.
                if (row != null) row.Sort((c, c2) => c.X.CompareTo(c2.X));
                int nextCrossing = 0, winding = 0;
                for (int x = 0; x < width; x++)
                {
                    if (row != null)
                        while (nextCrossing < row.Count && row[nextCrossing].X <= x / scale)
                        {
                            winding += row[nextCrossing].Direction;
                            nextCrossing++;
                        }
                    int index = y * width + x;
                    float value = (float)Math.Sqrt(dist[index]);
                    // windingFill uses nonzero winding; otherwise an odd crossing count means
                    // inside. Inside keeps the positive value.
                    field[index] = (windingFill ? winding != 0 : (nextCrossing & 1) == 1) ? value : -value;
                }
            }
        }

        /// <summary>
        /// Splits every segment at its intersections with the others, then keeps each piece whose
        /// two sides, tested just off its midpoint, differ in nonzero-winding insideness. Pieces
        /// with the filled region on both sides, such as edges buried in an overlap, are dropped.
        /// </summary>
        private static List<Segment> OuterBoundary(List<Segment> edges)
        {
            var boundary = new List<Segment>();
            const double sampleOffset = 0.022;
            foreach (var segment in edges)
            {
                double dx = segment.B.X - segment.A.X, dy = segment.B.Y - segment.A.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                var cuts = new List<double> { 0, 1 };
                foreach (var other in edges)
                {
                    if (Math.Max(segment.A.X, segment.B.X) < Math.Min(other.A.X, other.B.X) ||
                        Math.Max(other.A.X, other.B.X) < Math.Min(segment.A.X, segment.B.X) ||
                        Math.Max(segment.A.Y, segment.B.Y) < Math.Min(other.A.Y, other.B.Y) ||
                        Math.Max(other.A.Y, other.B.Y) < Math.Min(segment.A.Y, segment.B.Y)) continue;
                    double otherDx = other.B.X - other.A.X, otherDy = other.B.Y - other.A.Y;
                    // Cramer's rule: position is the parameter along segment and otherPosition the
                    // parameter along other. Parallel pairs are skipped, including segment against
                    // itself.
                    double determinant = dx * otherDy - dy * otherDx;
                    if (Math.Abs(determinant) < 1e-9) continue;
                    double originX = other.A.X - segment.A.X, originY = other.A.Y - segment.A.Y;
                    double position = (originX * otherDy - originY * otherDx) / determinant;
                    double otherPosition = (originX * dy - originY * dx) / determinant;
                    // Only interior cuts are added, since 0 and 1 are already present. The other
                    // segment's endpoints count, so meeting at a vertex also splits.
                    if (position > 1e-7 && position < 1 - 1e-7 &&
                        otherPosition >= 0 && otherPosition <= 1) cuts.Add(position);
                }
                cuts.Sort();
                for (int i = 1; i < cuts.Count; i++)
                {
                    double from = cuts[i - 1], to = cuts[i];
                    if (to - from < 1e-7) continue;
                    var middle = ContourPoint.Blend(segment.A, segment.B, (from + to) / 2);
                    // Offset along the left-hand normal (-dy, dx), at most 0.022 and 15% of the
                    // piece length, so both test points stay close to the piece.
                    double offset = Math.Min(sampleOffset, (to - from) * length * 0.15);
                    double normalX = -dy / length * offset, normalY = dx / length * offset;
                    bool insideLeft = Inside(edges, middle.X + normalX, middle.Y + normalY);
                    bool insideRight = Inside(edges, middle.X - normalX, middle.Y - normalY);
                    if (insideLeft != insideRight)
                        boundary.Add(new Segment(ContourPoint.Blend(segment.A, segment.B, from),
                            ContourPoint.Blend(segment.A, segment.B, to)));
                }
            }
            return boundary;
        }

        /// <summary>
        /// Nonzero winding of a ray towards +x. Edges with both ends on the same side of y,
        /// horizontal ones included, are skipped, which also keeps the division below from hitting
        /// zero.
        /// </summary>
        private static bool Inside(List<Segment> edges, double x, double y)
        {
            int winding = 0;
            foreach (var e in edges)
            {
                if (e.A.Y <= y == e.B.Y <= y) continue;
                double atX = e.A.X + (y - e.A.Y) * (e.B.X - e.A.X) / (e.B.Y - e.A.Y);
                if (atX > x) winding += e.B.Y > e.A.Y ? 1 : -1;
            }
            return winding != 0;
        }

        /// <summary>
        /// Takes loop coordinates and converts them to grid nodes.
        /// </summary>
        public double At(double x, double y)
        {
            x *= scale;
            y *= scale;
            // Points within one node of the low edges or two of the high edges, or off the grid,
            // read as fully outside (-band).
            if (x < 1 || y < 1 || x >= width - 2 || y >= height - 2) return -band;
            return Mask.SampleCurve(field, width, height, x, y);
        }
    }
}
