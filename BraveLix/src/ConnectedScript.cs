/*
 * Builds one filled outline of connected handwriting from a string. Compose renders each non-blank
 * text element in Segoe Script and applies the style's weight, width and slant. AttachMarks pulls
 * detached marks onto the main stroke, and Compose then places each glyph to the right of the one
 * before. Connect finds that horizontal offset by scanning rows where Span finds outline crossings
 * in both glyphs, so neighbours overlap by the join amount. Polygons flattens paths into point
 * loops for Connect, AttachMarks and Area, and the caller owns and disposes the returned path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace BraveLix
{
    internal static class ConnectedScript
    {
        public static readonly string[] Styles =
        {
            "Cursiva encorpada",
            "Cursiva leve",
            "Cursiva compacta",
            "Cursiva larga",
            "Cursiva inclinada"
        };

        /// <summary>
        /// Cada glifo é desenhado separado e depois aproximado em X até se unir ao anterior.
        /// </summary>
        public static GraphicsPath Compose(string text, int style, double displayHeight)
        {
            // Glyph paths are disposed in the finally block whether Compose returns or throws;
            // result is disposed only on failure and otherwise passes to the caller.
            var glyphs = new List<GraphicsPath>();
            var result = new GraphicsPath(FillMode.Winding);
            try
            {
                using (var family = new FontFamily("Segoe Script"))
                {
                    // Text elements keep combining marks and surrogate pairs together, so an
                    // accented letter becomes one glyph.
                    var chars = StringInfo.GetTextElementEnumerator(text);
                    while (chars.MoveNext())
                    {
                        string item = chars.GetTextElement();
                        // Whitespace elements are dropped, so words are joined with no space
                        // between them.
                        if (string.IsNullOrWhiteSpace(item)) continue;
                        var g = new GraphicsPath(FillMode.Winding);
                        try
                        {
                            // Style 1 uses FontStyle 0 (regular) and every other style uses 1
                            // (bold); at size 100 the fixed distances below (8, 0.75, 1.2, 0.12)
                            // are in these same path units.
                            g.AddString(item, family, style == 1 ? 0 : 1, 100f,
                                PointF.Empty, StringFormat.GenericTypographic);
                            // Elements the font has no outline for give an empty path and are
                            // skipped.
                            if (g.PointCount == 0) { g.Dispose(); continue; }
                            // Style 3 widens to 1.15 and style 2 narrows to 0.83; style 4 adds the
                            // shear x' = x − 0.18·y, so lower points in the y-down path move left
                            // and the glyph leans right.
                            float sx = style == 3 ? 1.15f : (style == 2 ? 0.83f : 1f);
                            using (var m = new Matrix(sx, 0f, style == 4 ? -0.18f : 0f, 1f, 0, 0))
                                g.Transform(m);
                            glyphs.Add(g);
                        }
                        catch { g.Dispose(); throw; }
                    }
                }
                // An empty or all-blank string yields an empty path rather than an error.
                if (glyphs.Count == 0) return result;
                float height = glyphs.Max(g => g.GetBounds().Height);
                // join is the overlap between neighbours in glyph units, about 0.92 of a display
                // unit, clamped to 3..11; a tallest glyph of 100 with displayHeight 20 gives 4.6,
                // and displayHeight 5 gives 18.4, which is clamped to 11.
                double join = Math.Min(11.0, Math.Max(3.0, height * 0.92 / Math.Max(1.0, displayHeight)));
                // nextLeft accumulates because the kept loops stay in their own untranslated x
                // frame, so each Connect result is relative to the glyph before.
                double nextLeft = 0;
                List<PointF[]> previous = null;
                foreach (GraphicsPath item in glyphs)
                {
                    using (GraphicsPath g = AttachMarks(item, join))
                    {
                    var loops = Polygons(g);
                    if (previous != null)
                    {
                        double yShift;
                        nextLeft += Connect(previous, loops, join, out yShift);
                        using (var m = new Matrix(1f, 0f, 0f, 1f, (float)nextLeft, (float)yShift))
                            g.Transform(m);
                        // Only the vertical shift goes into the kept loops, so the next Connect
                        // compares against this glyph's real height while x stays in its local
                        // frame.
                        if (yShift != 0)
                            loops = loops.Select(loop => loop.Select(p => new PointF(p.X, p.Y + (float)yShift)).ToArray()).ToList();
                    }
                    // AddPath copies the figures into result, so g can be disposed when the using
                    // block ends.
                    result.AddPath(g, false);
                    previous = loops;
                    }
                }
                return result;
            }
            catch { result.Dispose(); throw; }
            finally { foreach (GraphicsPath g in glyphs) g.Dispose(); }
        }

        /// <summary>
        /// Returns the x offset that makes the right glyph overlap the left by join on a chosen row
        /// and sets shiftY for any vertical move; each gap is the left glyph's rightmost crossing
        /// minus the right glyph's leftmost crossing on a row.
        /// </summary>
        private static double Connect(
            List<PointF[]> left, List<PointF[]> right, double join, out double shiftY)
        {
            float leftTop = left.SelectMany(p => p).Min(p => p.Y);
            float leftBottom = left.SelectMany(p => p).Max(p => p.Y);
            float rightTop = right.SelectMany(p => p).Min(p => p.Y);
            float rightBottom = right.SelectMany(p => p).Max(p => p.Y);
            shiftY = 0;
            // If the glyphs share less than 8 units of height, the right one is moved so the
            // centres match: left 10..60 and right 70..90 give shiftY = (70 − 160) / 2 = −45.
            if (Math.Min(leftBottom, rightBottom) - Math.Max(leftTop, rightTop) < 8)
                shiftY = (leftTop + leftBottom - rightTop - rightBottom) / 2.0;
            double first = Math.Max(leftTop, rightTop + shiftY);
            double last = Math.Min(leftBottom, rightBottom + shiftY);
            var gaps = new List<double>();
            for (double y = first + 0.5; y < last; y += 0.75)
            {
                Tuple<double, double> a = Span(left, y);
                Tuple<double, double> b = Span(right, y - shiftY);
                // A row counts only when both glyphs cross it, since Span returns infinities
                // otherwise.
                if (!double.IsInfinity(a.Item2) && !double.IsInfinity(b.Item1))
                    gaps.Add(a.Item2 - b.Item1);
            }
            // Without a shared row there is no offset, so the whole Compose fails with this
            // message.
            if (gaps.Count == 0)
                throw new InvalidOperationException(
                    "Não foi possível unir os caracteres. Use letras ou algarismos no nome.");
            gaps.Sort();
            // Using the gap close places below the largest lets up to close rows overlap more than
            // join; join 4.6 gives ceil(5.11) = 6, the 7th largest, while 2 gaps give close 1 and
            // the smallest, and 1 gap is used as is.
            int close = Math.Min(gaps.Count - 1, Math.Max(1, (int)Math.Ceiling(join / 0.9)));
            return gaps[gaps.Count - 1 - close] - join;
        }

        /// <summary>
        /// Returns the leftmost and rightmost x where edges cross the line y, or +∞ and −∞ when
        /// nothing crosses.
        /// </summary>
        private static Tuple<double, double> Span(List<PointF[]> loops, double y)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (PointF[] points in loops)
                for (int i = 0; i < points.Length; i++)
                {
                    PointF a = points[i], b = points[(i + 1) % points.Length];
                    // An edge counts only when exactly one end lies below y, so a vertex on the
                    // line is counted once and horizontal edges, which would divide by zero, are
                    // skipped.
                    if ((a.Y > y) == (b.Y > y))
                        continue;
                    double x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    min = Math.Min(min, x);
                    max = Math.Max(max, x);
                }
            return Tuple.Create(min, max);
        }

        /// <summary>
        /// Aproxima do traço principal as marcas soltas (pingos, acentos) para que fiquem unidas a ele.
        /// </summary>
        private static GraphicsPath AttachMarks(GraphicsPath glyph, double join)
        {
            // Figures are disposed in finally; the returned path holds copies of them.
            var figures = new List<GraphicsPath>();
            var result = new GraphicsPath(FillMode.Winding);
            try
            {
                using (var iterator = new GraphicsPathIterator(glyph))
                    for (int i = 0; i < iterator.SubpathCount; i++)
                    {
                        var figure = new GraphicsPath(FillMode.Winding);
                        bool closed;
                        iterator.NextSubpath(figure, out closed);
                        figures.Add(figure);
                    }
                // Only each figure's first flattened loop is used; a figure that flattens to
                // nothing gets an empty loop with area 0.
                PointF[][] loops = figures.Select(p => Polygons(p).FirstOrDefault() ?? new PointF[0]).ToArray();
                double[] areas = loops.Select(Area).ToArray();
                int main = Enumerable.Range(0, areas.Length).OrderByDescending(i => Math.Abs(areas[i])).First();
                var mainSamples = Sample(loops[main]);
                for (int i = 0; i < figures.Count; i++)
                {
                    // Figures wound opposite to the main one (area product ≤ 0), such as counters,
                    // stay in place.
                    if (i == main || areas[i] * areas[main] <= 0 || loops[i].Length == 0) continue;
                    // Figures that already touch the main stroke, lie inside it or contain it are
                    // left where they are.
                    if (loops[i].Any(p => figures[main].IsVisible(p))) continue;
                    if (loops[main].Any(p => figures[i].IsVisible(p))) continue;
                    var samples = Sample(loops[i]);
                    double best = double.PositiveInfinity;
                    PointF a = PointF.Empty, b = PointF.Empty;
                    // Nearest pair by brute force over samples spaced at most 1.2 apart, so the
                    // distance is accurate to about that spacing.
                    foreach (PointF x in mainSamples)
                        foreach (PointF y in samples)
                        {
                            double dx = x.X - y.X, dy = x.Y - y.Y, value = dx * dx + dy * dy;
                            if (value < best) { best = value; a = x; b = y; }
                        }
                    double distance = Math.Sqrt(best);
                    if (distance < 0.00001 || double.IsInfinity(distance)) continue;
                    // The mark moves along the line from its nearest point b toward a and
                    // overshoots by 0.85·join; distance 10 with join 4 gives scale 1.34, a 13.4
                    // move ending 3.4 past contact.
                    float scale = (float)(1 + join * 0.85 / distance);
                    using (var m = new Matrix(1f, 0, 0, 1f,
                        (a.X - b.X) * scale, (a.Y - b.Y) * scale))
                        figures[i].Transform(m);
                }
                foreach (GraphicsPath figure in figures) result.AddPath(figure, false);
                return result;
            }
            catch { result.Dispose(); throw; }
            finally { foreach (GraphicsPath figure in figures) figure.Dispose(); }
        }

        /// <summary>
        /// Shoelace formula; the sign gives the winding direction that AttachMarks compares, and an
        /// empty loop gives 0.
        /// </summary>
        private static double Area(PointF[] points)
        {
            double area = 0;
            for (int i = 0; i < points.Length; i++)
            {
                PointF a = points[i], b = points[(i + 1) % points.Length];
                area += a.X * b.Y - a.Y * b.X;
            }
            return area * 0.5;
        }

        /// <summary>
        /// Each closed edge yields points from its start up to but not including its end, at most
        /// 1.2 apart: an edge of length 3 gets ceil(2.5) = 3 points, at 0, 1 and 2.
        /// </summary>
        private static List<PointF> Sample(PointF[] points)
        {
            var result = new List<PointF>();
            for (int i = 0; i < points.Length; i++)
            {
                PointF a = points[i], b = points[(i + 1) % points.Length];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                int count = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / 1.2));
                for (int j = 0; j < count; j++)
                    result.Add(new PointF((float)(a.X + dx * j / count), (float)(a.Y + dy * j / count)));
            }
            return result;
        }

        /// <summary>
        /// Flattens a copy to line segments with tolerance 0.12 and splits it where PathTypes &amp;
        /// 7 is 0, which marks a start point; runs under 3 points are dropped, so types 0,1,1,1,0,1
        /// give one loop of 4 points.
        /// </summary>
        private static List<PointF[]> Polygons(GraphicsPath input)
        {
            using (GraphicsPath path = (GraphicsPath)input.Clone())
            {
                path.Flatten(null, 0.12f);
                var result = new List<PointF[]>();
                PointF[] points = path.PathPoints;
                byte[] types = path.PathTypes;
                int start = 0;
                // Letting i reach points.Length flushes the last figure.
                for (int i = 1; i <= points.Length; i++)
                {
                    if (i != points.Length && (types[i] & 7) != 0) continue;
                    if (i - start >= 3) result.Add(points.Skip(start).Take(i - start).ToArray());
                    start = i;
                }
                return result;
            }
        }
    }
}
