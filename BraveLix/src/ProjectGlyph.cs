/*
 * Draws a fixed 40 by 40 icon tile for a numeric kind. The tile is a rounded square filled and
 * outlined in colours derived from the parent background and a tint, with a line drawing chosen by
 * the kind on top. The constructor picks the tint from the kind, and OnPaint redraws the whole
 * tile each time.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraveLix {
	internal sealed class ProjectGlyph : Control {
		private readonly int type;
		/// <summary>
		/// Replaced in the constructor by the kind's colour. Because it is a plain field, assigning
		/// it later does not repaint, so a new tint appears only on the next paint.
		/// </summary>
		public Color Tint = StarTheme.Accent;
		public ProjectGlyph(int type) {
			this.type = type;
			Size = new Size(40, 40);
			Margin = Padding.Empty;
			Tint = StarTheme.KindColor(type);
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}
		protected override void OnPaint(PaintEventArgs e) {
			e.Graphics.Clear(Parent == null ? StarTheme.Card : Parent.BackColor);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			Color line = StarTheme.Blend(Tint, Color.White, .25);
			Color back = Parent == null ? StarTheme.Card : Parent.BackColor;
			// Shifting by -2 puts the tile rectangle at 0.5 to 39.5, so its 1-pixel border lands
			// on pixel centres inside the 40-pixel control. All the icon coordinates below move by
			// the same 2 pixels.
			e.Graphics.TranslateTransform(-2, -2);
			using (GraphicsPath shape = StarTheme.Round(new RectangleF(2.5f, 2.5f, 39, 39), 8))
			using (var fill = new SolidBrush(StarTheme.Blend(back, Tint, .18)))
			using (var border = new Pen(StarTheme.Blend(back, Tint, .45)))
			using (var pen = new Pen(line, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
				e.Graphics.FillPath(fill, shape);
				e.Graphics.DrawPath(border, shape);
				// Kinds 0, 1, 2, 4 and 5 each have their own drawing, and any other value, 3
				// included, falls through to the final branch.
				if (type == 0) {
					e.Graphics.DrawBezier(pen, 17, 27, 19, 22, 15, 13, 22, 13);
					e.Graphics.DrawBezier(pen, 22, 13, 29, 13, 25, 22, 27, 27);
					using (GraphicsPath band = StarTheme.Round(new RectangleF(11, 27, 22, 6), 2)) e.Graphics.DrawPath(pen, band);
				} else if (type == 1) {
					// A closed ten-point outline centred near x 22.
					e.Graphics.DrawPolygon(pen, new[] {
						new PointF(22, 11), new PointF(27, 17), new PointF(34, 19), new PointF(30, 25), new PointF(30, 32),
						new PointF(22, 29), new PointF(14, 32), new PointF(14, 25), new PointF(10, 19), new PointF(17, 17) });
				} else if (type == 4) {
					using (GraphicsPath sticker = StarTheme.Round(new RectangleF(11, 22, 22, 12), 3)) e.Graphics.DrawPath(pen, sticker);
					e.Graphics.DrawLine(pen, 16, 22, 16, 17);
					e.Graphics.DrawLine(pen, 16, 17, 28, 17);
					e.Graphics.DrawLine(pen, 28, 17, 28, 22);
					e.Graphics.DrawLine(pen, 22, 17, 22, 14);
					e.Graphics.DrawBezier(pen, 22, 14, 19, 11, 22, 9, 22, 8);
					e.Graphics.DrawBezier(pen, 22, 8, 23, 10, 25, 12, 22, 14);
				} else if (type == 5) {
					e.Graphics.DrawRectangle(pen, 10, 12, 18, 15);
					e.Graphics.DrawLines(pen, new[] { new PointF(12, 25), new PointF(17, 19), new PointF(20, 22), new PointF(23, 18), new PointF(26, 25) });
					e.Graphics.DrawEllipse(pen, 13, 14.5f, 3, 3);
					e.Graphics.DrawLine(pen, 24, 31, 33, 31);
					e.Graphics.DrawLines(pen, new[] { new PointF(30, 28), new PointF(33, 31), new PointF(30, 34) });
					e.Graphics.DrawLine(pen, 32, 19, 32, 27);
					e.Graphics.DrawLines(pen, new[] { new PointF(29.5f, 21.5f), new PointF(32, 19), new PointF(34.5f, 21.5f) });
				} else if (type == 2) {
					e.Graphics.DrawLines(pen, new[] { new PointF(12, 31), new PointF(21, 13), new PointF(30, 31) });
					e.Graphics.DrawLine(pen, 16, 25, 26, 25);
					e.Graphics.DrawLine(pen, 24, 32, 34, 28);
				} else {
					// Fallback drawing: three squares and one circle in a two-by-two grid.
					e.Graphics.DrawRectangle(pen, 12, 12, 9, 9);
					e.Graphics.DrawRectangle(pen, 23, 12, 9, 9);
					e.Graphics.DrawRectangle(pen, 12, 23, 9, 9);
					e.Graphics.DrawEllipse(pen, 23, 23, 9, 9);
				}
			}
		}
	}
}
