/*
 * Turns a closed outline of segments into a solid of fixed depth. Build gathers sorted critical
 * heights and each height's crossing points, then fills every interior span of each band between
 * two heights with triangles on both caps through Cap, which counts how many triangles use each
 * edge. Edges used once lie on the outline and get side walls afterwards. Vertices come in pairs,
 * the even index at z = 0 and the next at z = depth, so adding one to an index moves to the top
 * cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveLix
{
    // Builds a closed prism by extruding a vector outline. The outline is swept row
    // by row between vertex and intersection heights; each pair of edges that opens
    // and closes a nonzero winding becomes one watertight span between the two caps.
    internal static class VectorPrism
    {
        private struct Edge
        {
            public readonly double X0, Y0, X1, Y1;
            public Edge(ContourDistance.Segment segment)
            {
                X0 = Snap(segment.A.X); Y0 = Snap(segment.A.Y);
                X1 = Snap(segment.B.X); Y1 = Snap(segment.B.Y);
            }
            /// <summary>
            /// Linear interpolation of X at height y; horizontal edges would divide by zero, and
            /// the callers handle them separately or exclude them.
            /// </summary>
            public double At(double y) { return Snap(X0 + (y - Y0) * (X1 - X0) / (Y1 - Y0)); }
        }
        /// <summary>
        /// A and B keep the direction of the first triangle using the edge; Count is how many cap
        /// triangles share it.
        /// </summary>
        private struct Border { public int A, B, Count; }
        private const double Precision = 100000d;
        /// <summary>
        /// Rounds to five decimals, e.g. 1.234567 becomes 1.23457, so coordinates reached by
        /// different routes compare equal.
        /// </summary>
        private static double Snap(double value) { return Math.Round(value * Precision) / Precision; }

        public static Mesh Build(Solid solid, double depth, List<ContourDistance.Segment> boundary)
        {
            Edge[] edges = boundary.Select(segment => new Edge(segment)).ToArray();
            // With every endpoint and crossing height as a row, no edge starts, ends or crosses
            // another strictly inside a band.
            double[] rows = edges.SelectMany(e => new [] { e.Y0, e.Y1 })
                .Concat(Intersections(edges)).Distinct().OrderBy(y => y).ToArray();
            double[][] intervals = rows.Select(y =>
            {
                List<double> raw = new List<double>();
                foreach (Edge edge in edges)
                {
                    if (y < Math.Min(edge.Y0, edge.Y1) || y > Math.Max(edge.Y0, edge.Y1)) continue;
                    if (edge.Y0 == edge.Y1) { raw.Add(edge.X0); raw.Add(edge.X1); continue; }
                    raw.Add(edge.At(y));
                }
                // Horizontal edges added both ends; sorted points within 0.00016 of the last kept
                // one merge, so 1.0, 1.0001, 1.5 keeps 1.0 and 1.5.
                List<double> spans = new List<double>();
                foreach (double x in raw.OrderBy(x => x))
                    if (spans.Count == 0 || x - spans.Last() > 0.00016) spans.Add(x);
                return spans.ToArray();
            }).ToArray();

            Mesh mesh = new Mesh { Name = solid.Name, PreviewZ = solid.PreviewZ, FlatCaps = true };
            Dictionary<Tuple<int,int>,int> vertices = new Dictionary<Tuple<int,int>,int>();
            Dictionary<long,Border> borders = new Dictionary<long,Border>(EdgeKeyComparer.Instance);
            Func<double,double,int> push = (x,y) =>
            {
                // Points are shared by rounded position, so neighboring spans reuse the same
                // indices; grid coordinates are centered on W/2, H/2 and scaled by Step.
                Tuple<int,int> key = Tuple.Create((int)Math.Round(x * Precision), (int)Math.Round(y * Precision));
                int found;
                if (vertices.TryGetValue(key, out found)) return found;
                found = mesh.Vertices.Count;
                vertices.Add(key, found);
                double pixelX = (x - solid.W / 2d) * solid.Step, pixelY = (y - solid.H / 2d) * solid.Step;
                mesh.Vertices.Add(new Vertex(pixelX, pixelY, 0d));
                mesh.Vertices.Add(new Vertex(pixelX, pixelY, depth));
                return found;
            };

            for (int row = 0; row + 1 < rows.Length; row++)
            {
                double first = rows[row], second = rows[row + 1];
                double mid = (first + second) / 2d;
                // Sampling at mid-height drops horizontal edges and avoids ties where edges meet
                // at a row.
                Edge[] active = edges.Where(e => mid > Math.Min(e.Y0,e.Y1) && mid < Math.Max(e.Y0,e.Y1))
                    .OrderBy(e => e.At(mid)).ToArray();
                int winding = 0;
                Edge left = default(Edge);
                for (int i = 0; i < active.Length; i++)
                {
                    int before = winding;
                    // Upward edges add one and downward ones subtract one; a span runs from where
                    // the count leaves zero to where it returns, and spans narrower than 0.00003
                    // are dropped.
                    winding += active[i].Y1 > active[i].Y0 ? 1 : -1;
                    if (before == 0 && winding != 0) left = active[i];
                    else if (before != 0 && winding == 0 && active[i].At(mid) - left.At(mid) >= 0.00003)
                    {
                        // Span takes every merged point on the row between the two edges, not only
                        // their ends, so points placed there by neighboring spans become shared
                        // cap vertices.
                        double[] top = Span(intervals[row], left.At(first), active[i].At(first));
                        double[] bottom = Span(intervals[row + 1], left.At(second), active[i].At(second));
                        int ti = 0, bi = 0;
                        while (ti + 1 < top.Length || bi + 1 < bottom.Length)
                        {
                            int a = push(top[ti], first), b = push(bottom[bi], second);
                            // Zips the two rows by relative position, one triangle per step: top
                            // [0,1,2] and bottom [0,2] advance top at 0.5, top again on the tie 1
                            // vs 1, then bottom.
                            bool advanceTop = ti + 1 < top.Length && (bi + 1 == bottom.Length ||
                                Fraction(top, ti + 1) <= Fraction(bottom, bi + 1));
                            if (advanceTop) Cap(mesh, borders, a, push(top[++ti], first), b);
                            else Cap(mesh, borders, a, push(bottom[++bi], second), b);
                        }
                    }
                }
            }

            // An edge counted once bounds the cap, so it gets a wall quad from bottom A, B to top
            // B+1, A+1 in the stored direction.
            foreach (Border border in borders.Values)
                if (border.Count == 1)
                {
                    Add(mesh, border.A, border.B, border.B + 1);
                    Add(mesh, border.A, border.B + 1, border.A + 1);
                }
            // Gaps left by rounding or overlapping outlines show up here as an open or split mesh
            // and fail the build.
            if (!mesh.Closed() || !mesh.Connected())
                throw new InvalidOperationException("A fonte gerou um encontro difícil de imprimir. Aumente o nome ou escolha outra variação cursiva.");
            return mesh;
        }

        private static IEnumerable<double> Intersections(Edge[] edges)
        {
            for (int first = 0; first + 1 < edges.Length; first++)
                for (int second = first + 1; second < edges.Length; second++)
                {
                    Edge a = edges[first], b = edges[second];
                    if (Math.Max(Math.Min(a.X0,a.X1),Math.Min(b.X0,b.X1)) > Math.Min(Math.Max(a.X0,a.X1),Math.Max(b.X0,b.X1)) ||
                        Math.Max(Math.Min(a.Y0,a.Y1),Math.Min(b.Y0,b.Y1)) > Math.Min(Math.Max(a.Y0,a.Y1),Math.Max(b.Y0,b.Y1))) continue;
                    double r = a.X1 - a.X0, s = a.Y1 - a.Y0, q = b.X1 - b.X0, t = b.Y1 - b.Y0;
                    double denominator = r * t - s * q;
                    if (Math.Abs(denominator) < 1e-10) continue;
                    double dx = b.X0 - a.X0, dy = b.Y0 - a.Y0;
                    // Solves a.start + useA*(a.end - a.start) = b.start + useB*(b.end - b.start);
                    // both parameters in [0,1] mean the segments touch, shared endpoints included,
                    // and repeated heights disappear in Build's Distinct.
                    double useA = (dx * t - dy * q) / denominator, useB = (dx * s - dy * r) / denominator;
                    if (useA < 0d || useA > 1d || useB < 0d || useB > 1d) continue;
                    yield return Snap(a.Y0 + useA * s);
                }
        }

        private static double Fraction(double[] values, int index)
        {
            // The floor avoids dividing by zero when a row span is a single point.
            return (values[index] - values[0]) / Math.Max(1e-12, values.Last() - values[0]);
        }

        private static double[] Span(double[] row, double a, double b)
        {
            // Snaps each edge's crossing to the nearest merged point on the row.
            double start = row.OrderBy(x => Math.Abs(x - a)).First(), end = row.OrderBy(x => Math.Abs(x - b)).First();
            return row.Where(x => x >= Math.Min(start,end) && x <= Math.Max(start,end)).ToArray();
        }

        private static void Cap(Mesh mesh, Dictionary<long,Border> borders, int a, int b, int c)
        {
            // Triangles with a repeated vertex, from a span narrowing to one point, are skipped.
            // The bottom copy is reversed so the caps face opposite ways.
            if (a == b || a == c || b == c) return;
            Add(mesh, a + 1, b + 1, c + 1);
            Add(mesh, a, c, b);
            Track(borders, a, b);
            Track(borders, b, c);
            Track(borders, c, a);
        }

        private static void Add(Mesh mesh, int a, int b, int c)
        {
            mesh.Indices.Add(a); mesh.Indices.Add(b); mesh.Indices.Add(c);
        }
        private static void Track(Dictionary<long,Border> borders, int a, int b)
        {
            // Putting the smaller index in the high 32 bits makes the key independent of edge
            // direction.
            long key = ((long)Math.Min(a,b) << 32) | (uint)Math.Max(a,b);
            Border border;
            if (!borders.TryGetValue(key, out border)) border = new Border { A = a, B = b };
            border.Count++;
            borders[key] = border;
        }
    }
}
