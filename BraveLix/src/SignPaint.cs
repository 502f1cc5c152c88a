/*
 * Stores flat colour polygons and converts lists of them to and from text of the form #RRGGBB:x,y
 * x,y …, with records joined by '|'. SignObject also uses ParseColor and ColorText for its
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace BraveLix
{
    /// <summary>Pintura chapada: um polígono preenchido com uma cor.</summary>
    internal sealed class SignPaint
    {
        public const double DefaultDepth = 0.8;
        public PointF[] Polygon;
        public Color Color;

        /// <summary>
        /// Accepts only '#' followed by six hex digits (7 characters); anything else, including
        /// null, yields white, and alpha is always 255.
        /// </summary>
        public static Color ParseColor(string text)
        {
            int value;
            return text != null && text.Length == 7 && text[0] == '#' && int.TryParse(
                text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
                ? Color.FromArgb(255, value >> 16 & 255, value >> 8 & 255, value & 255)
                : Color.White;
        }

        /// <summary>
        /// Drops alpha, matching what ParseColor reads.
        /// </summary>
        public static string ColorText(Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Records without ':' are skipped, malformed x,y pairs are dropped one by one, and a
        /// polygon is kept only with at least three valid points.
        /// </summary>
        public static List<SignPaint> Parse(string text)
        {
            var result = new List<SignPaint>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            var culture = CultureInfo.InvariantCulture;
            foreach (string item in text.Split('|'))
            {
                int colon = item.IndexOf(':');
                if (colon < 0) continue;
                var points = new List<PointF>();
                foreach (string pair in item.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = pair.Split(',');
                    float x, y;
                    if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, culture, out x)
                        && float.TryParse(p[1], NumberStyles.Float, culture, out y)) points.Add(new PointF(x, y));
                }
                if (points.Count >= 3) result.Add(new SignPaint { Color = ParseColor(item.Substring(0, colon)), Polygon = points.ToArray() });
            }
            return result;
        }

        /// <summary>
        /// Coordinates are written with at most two decimals, so Parse reads back rounded points.
        /// </summary>
        public static string Format(IEnumerable<SignPaint> items)
        {
            var c = CultureInfo.InvariantCulture;
            return string.Join("|", items.Select(p => ColorText(p.Color) + ":" + string.Join(" ",
                p.Polygon.Select(v => v.X.ToString("0.##", c) + "," + v.Y.ToString("0.##", c)).ToArray())).ToArray());
        }
    }
}
