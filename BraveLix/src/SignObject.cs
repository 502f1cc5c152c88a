/*
 * Describes a decorative shape on the sign and converts lists of them to and from
 * invariant-culture text. Parse and Format share the record layout
 * shape;x;y;size;rotation;#RRGGBB, with records joined by '|' and colours handled by SignPaint.
 * Outline supplies each shape's profile as a point list around the origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace BraveLix
{
    internal sealed class SignObject
    {
        public const double DefaultInsertion = 1.5;
        public const double DefaultThickness = 3;
        public int Shape;
        public double X, Y, Rotation;
        public double Size = 22;
        public Color Color = Color.FromArgb(255, 214, 102);

        /// <summary>
        /// Parse clamps Shape to this array's range, so its length bounds the valid shape numbers.
        /// </summary>
        public static readonly string[] Shapes = { "Coração", "Estrela", "Flor", "Círculo", "Lua", "Coroa", "Borboleta", "Gota" };

        /// <summary>
        /// Records with fewer than six fields or an unparsable number are skipped and extra fields
        /// are ignored; "1;10;20;22;0;#FFD666" gives shape 1 at (10, 20) with size 22.
        /// </summary>
        public static List<SignObject> Parse(string text)
        {
            var result = new List<SignObject>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            var culture = CultureInfo.InvariantCulture;
            foreach (string item in text.Split('|'))
            {
                string[] p = item.Split(';');
                int shape;
                double x, y, size, rotation;
                if (p.Length < 6 || !int.TryParse(p[0], NumberStyles.Integer, culture, out shape)
                    || !double.TryParse(p[1], NumberStyles.Float, culture, out x)
                    || !double.TryParse(p[2], NumberStyles.Float, culture, out y)
                    || !double.TryParse(p[3], NumberStyles.Float, culture, out size)
                    || !double.TryParse(p[4], NumberStyles.Float, culture, out rotation)) continue;
                // Shape is clamped to 0..7 and Size has a floor of 2; a bad colour becomes white
                // instead of dropping the record.
                result.Add(new SignObject
                {
                    Shape = Math.Max(0, Math.Min(Shapes.Length - 1, shape)),
                    X = x, Y = y, Size = Math.Max(2, size), Rotation = rotation,
                    Color = SignPaint.ParseColor(p[5])
                });
            }
            return result;
        }

        /// <summary>
        /// Writes the layout Parse reads, with coordinates, size and rotation rounded to three
        /// decimals, so a round trip can shift them slightly.
        /// </summary>
        public static string Format(IEnumerable<SignObject> items)
        {
            var c = CultureInfo.InvariantCulture;
            return string.Join("|", items.Select(o => string.Format(c,
                "{0};{1:0.###};{2:0.###};{3:0.###};{4:0.###};{5}",
                o.Shape, o.X, o.Y, o.Size, o.Rotation, SignPaint.ColorText(o.Color))).ToArray());
        }

        public static PointF[] Outline(int shape)
        {
            // Perfis normalizados em torno da origem, aproximadamente em -0.5..0.5.
            var p = new List<PointF>();
            Action<double, double> add = (x, y) => p.Add(new PointF((float)x, (float)y));
            switch (shape)
            {
                // Parametric heart curve scaled by 1/34 with y negated, which flips it vertically,
                // as 96 points.
                case 0:
                    for (int i = 0; i < 96; i++)
                    {
                        double a = i * 2 * Math.PI / 96;
                        add(16 * Math.Pow(Math.Sin(a), 3) / 34, -(13 * Math.Cos(a)
                            - 5 * Math.Cos(2 * a) - 2 * Math.Cos(3 * a) - Math.Cos(4 * a)) / 34);
                    }
                    break;
                case 1:
                    // Five-pointed star: 10 points alternating between radius 0.5 and 0.21,
                    // starting at angle −π/2 (negative y).
                    for (int i = 0; i < 10; i++)
                    {
                        double a = -Math.PI / 2 + i * Math.PI / 5;
                        double d = i % 2 == 0 ? 0.5 : 0.21;
                        add(d * Math.Cos(a), d * Math.Sin(a));
                    }
                    break;
                case 2:
                    for (int i = 0; i < 120; i++)
                    {
                        double a = i * 2 * Math.PI / 120;
                        // |cos(2.5·θ)| repeats five times per turn, giving five petals whose
                        // radius runs from 0.275 to 0.5.
                        double d = 0.5 * (0.55 + 0.45 * Math.Abs(Math.Cos(2.5 * (a + Math.PI / 2))));
                        add(d * Math.Cos(a), d * Math.Sin(a));
                    }
                    break;
                case 3:
                    for (int i = 0; i < 72; i++)
                    {
                        double a = i * 2 * Math.PI / 72;
                        add(0.5 * Math.Cos(a), 0.5 * Math.Sin(a));
                    }
                    break;
                case 4:
                    // Crescent: an outer arc of radius 0.5, then an inner arc of radius 0.42
                    // centred at x 0.12 walked backwards so the two arcs close into one outline.
                    for (int i = 0; i <= 60; i++)
                    {
                        double a = -1.15 + i * (2 * Math.PI - 2.3) / 60;
                        add(-0.5 * Math.Cos(a), 0.5 * Math.Sin(a));
                    }
                    for (int i = 60; i >= 0; i--)
                    {
                        double t = -1.0 + i * (2 * Math.PI - 2) / 60;
                        add(0.12 - 0.42 * Math.Cos(t), 0.42 * Math.Sin(t));
                    }
                    break;
                case 5:
                    // Crown as seven corners: a flat base at y 0.32 and three peaks.
                    add(-0.5, 0.32); add(-0.5, -0.30); add(-0.25, -0.02);
                    add(0, -0.38); add(0.25, -0.02); add(0.5, -0.30); add(0.5, 0.32);
                    break;
                case 6:
                    for (int i = 0; i < 160; i++)
                    {
                        // Radius grows with √|sin a|, so it is narrow near a = 0 and π and wide
                        // between; points with cos a ≤ 0 shrink to 0.7, and y is compressed to
                        // 0.8.
                        double a = i * 2 * Math.PI / 160, s = Math.Abs(Math.Sin(a));
                        double side = Math.Cos(a) > 0 ? 1 : 0.7;
                        double r = 0.5 * (0.18 + 0.82 * Math.Pow(s, 0.5)) * side;
                        add(r * Math.Sin(a), -r * Math.Cos(a) * 0.8);
                    }
                    break;
                // Any other number, including 7, gives the drop shape.
                default:
                    for (int i = 0; i < 80; i++)
                    {
                        double a = i * 2 * Math.PI / 80;
                        add(0.36 * Math.Sin(a) * Math.Sin(a / 2), -0.5 * Math.Cos(a));
                    }
                    break;
            }
            return p.ToArray();
        }
    }
}
