/*
 * Provides a small integer picker: a top strip shows the value with a "px" suffix, and two buttons
 * below decrease and increase it. Clicks, a held button, the wheel and the arrow keys all go
 * through the Value setter, which clamps, repaints and raises ValueChanged only on a real change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraveLix {
	internal sealed class SizeDial : Control {
		public event EventHandler ValueChanged;
		/// <summary>
		/// Re-assigning Value re-clamps it. With Maximum 100 and value 4, setting Minimum to 10
		/// moves the value to 10 and raises ValueChanged.
		/// </summary>
		public int Minimum { get { return minimum; } set { minimum = value; Value = this.value; } }
		public int Maximum { get { return maximum; } set { maximum = value; Value = this.value; } }
		public int Value {
			get { return value; }
			set {
				int next = Math.Max(minimum, Math.Min(maximum, value));
				if (next == this.value) return;
				this.value = next;
				Invalidate();
				if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// hot and held use -1 for no button, 0 for decrease and 1 for increase, matching Part.
		/// </summary>
		private int minimum = 1, maximum = 100, value = 4, hot = -1, held = -1;
		private readonly Timer repeat = new Timer { Interval = 380 };
		public SizeDial() {
			Size = new Size(62, 50); Cursor = Cursors.Hand; TabStop = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			// The first tick comes after the 380 ms delay set on press, and from then on the timer
			// steps every 60 ms until it is stopped.
			repeat.Tick += delegate { repeat.Interval = 60; Step(held); };
		}

		/// <summary>
		/// Points above y 24 are the value strip. Below it, the left half is decrease and the right
		/// half is increase, so at width 62, x 30 decreases and x 31 increases.
		/// </summary>
		private int Part(Point p) { return p.Y < 24 ? -1 : (p.X < Width / 2 ? 0 : 1); }
		private void Step(int part) {
			// Holding Shift steps by 5, so value 4 becomes 9 on the increase button, and the
			// setter clamps any overshoot.
			if (part >= 0) Value = Value + (part == 0 ? -1 : 1) * ((ModifierKeys & Keys.Shift) != 0 ? 5 : 1);
		}
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e); Focus();
			if (e.Button != MouseButtons.Left) return;
			held = Part(e.Location); if (held < 0) return;
			// One step happens at once, and the interval is reset because a previous hold left it
			// at 60 ms.
			Step(held); repeat.Interval = 380; repeat.Start();
		}
		protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); repeat.Stop(); held = -1; }
		protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int next = Part(e.Location); if (next != hot) { hot = next; Invalidate(); } }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = -1; repeat.Stop(); Invalidate(); }
		/// <summary>
		/// Each wheel event moves by one whatever its delta, and marking it handled keeps it from
		/// being passed on to the parent.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Value += Math.Sign(e.Delta); var h = e as HandledMouseEventArgs; if (h != null) h.Handled = true; }
		protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
		protected override bool IsInputKey(Keys key) {
			if (key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right) return true;
			return base.IsInputKey(key);
		}
		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value--;
			if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value++;
		}
		protected override void OnPaint(PaintEventArgs e) {
			var g = e.Graphics;
			Color backColor = Parent == null ? StarTheme.Surface : Parent.BackColor;
			g.Clear(backColor);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			Color ink = Enabled ? StarTheme.Text : StarTheme.Blend(backColor, StarTheme.Muted, 0.45);
			using (GraphicsPath body = StarTheme.Round(new RectangleF(0.5f, 0.5f, Width - 1f, 22), 5))
			using (var bodyBrush = new SolidBrush(StarTheme.Input)) g.FillPath(bodyBrush, body);
			TextRenderer.DrawText(g, value + " px", StarTheme.Small, new Rectangle(0, 0, Width, 23), ink,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			for (int part = 0; part < 2; part++) {
				RectangleF button = new RectangleF(part == 0 ? .5f : Width / 2f + 1, 25.5f, Width / 2f - 1.5f, Height - 26.5f);
				bool active = Enabled && (hot == part || held == part);
				using (GraphicsPath path = StarTheme.Round(button, 5))
				using (var fill = new SolidBrush(active ? StarTheme.Button : StarTheme.Blend(backColor, StarTheme.Button, .55)))
					g.FillPath(fill, path);
				using (var mark = new Pen(ink, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
					float x = button.X + button.Width / 2, y = button.Y + button.Height / 2;
					g.DrawLine(mark, x - 4, y, x + 4, y);
					if (part == 1) g.DrawLine(mark, x, y - 4, x, y + 4);
				}
			}
			if (Focused && ShowFocusCues) using (var p = new Pen(StarTheme.Accent) { DashStyle = DashStyle.Dot }) g.DrawRectangle(p, 0, 0, Width - 1, 22);
		}
		protected override void Dispose(bool disposing) { if (disposing) repeat.Dispose(); base.Dispose(disposing); }
	}
}
