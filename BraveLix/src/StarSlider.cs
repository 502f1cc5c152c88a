/*
 * Provides a horizontal slider whose integer Value is clamped to Minimum and Maximum and raises
 * ValueChanged only when it changes. Mouse presses and drags map the pointer's x onto the track
 * through SetFrom, while the wheel and arrow keys step by one. When TickStep is positive, the
 * track moves to the top and tick marks with labels are drawn under it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraveLix {
	internal sealed class StarSlider : Control {
		public event EventHandler ValueChanged;
		public int Minimum { get { return minimum; } set { minimum = value; Value = this.value; } }
		public int Maximum { get { return maximum; } set { maximum = value; Value = this.value; } }
		public int TickStep;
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

		private int minimum = 1, maximum = 100, value = 1;
		private bool dragging, hover;
		public StarSlider() {
			Size = new Size(110, 28);
			Cursor = Cursors.Hand;
			TabStop = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		/// <summary>
		/// With ticks the track sits at y 10, leaving room below for marks and labels.
		/// </summary>
		private float CenterY { get { return TickStep > 0 ? 10 : Height / 2f; } }
		/// <summary>
		/// An 8-pixel inset on each side keeps a thumb of radius up to 7 inside the control at
		/// either end.
		/// </summary>
		private RectangleF Track { get { return new RectangleF(8, CenterY - 2, Width - 16, 4); } }
		private void SetFrom(int x) {
			RectangleF track = Track;
			// The fraction is clamped to 0..1, and the Max with 1 avoids dividing by a zero or
			// negative width on a very narrow control.
			double t = Math.Max(0, Math.Min(1, (x - track.Left) / Math.Max(1, track.Width)));
			// At width 110 the track runs from 8 for 94 pixels. x 55 gives t 0.5, so 1 + 0.5 × 99
			// = 50.5, which Math.Round rounds to the even 50.
			Value = (int)Math.Round(minimum + t * (maximum - minimum));
		}
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			Focus();
			if (e.Button != MouseButtons.Left) return;
			dragging = true;
			// Capturing the mouse keeps move and up events coming while the pointer is dragged
			// outside the control.
			Capture = true;
			SetFrom(e.X);
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			if (dragging) SetFrom(e.X);
		}
		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			dragging = false;
			Capture = false;
		}
		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
		protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Value += Math.Sign(e.Delta); }
		protected override bool IsInputKey(Keys key) {
			// The arrows are claimed so they step the value instead of moving focus.
			if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down) return true;
			return base.IsInputKey(key);
		}
		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value--;
			if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value++;
		}
		protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
		protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
		protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.Clear(Parent == null ? StarTheme.Surface : Parent.BackColor);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			RectangleF track = Track;
			// When the range is empty, t stays 0, avoiding a division by zero.
			float t = maximum > minimum ? (float)(value - minimum) / (maximum - minimum) : 0;
			float head = track.Left + track.Width * t;
			using (GraphicsPath path = StarTheme.Round(track, 2))
			using (var brush = new SolidBrush(StarTheme.Border)) g.FillPath(brush, path);
			if (Enabled) using (GraphicsPath path = StarTheme.Round(new RectangleF(track.Left, track.Top,
				Math.Max(4, head - track.Left), track.Height), 2))
			using (var brush = new SolidBrush(StarTheme.Accent)) g.FillPath(brush, path);
			if (TickStep > 0 && maximum > minimum)
			using (var marks = new Pen(StarTheme.Blend(StarTheme.Border, Color.White, .25)))
			using (var text = new SolidBrush(StarTheme.Muted))
			using (Font font = new Font("Segoe UI", 7))
			using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center }) {
				// Marks fall every half TickStep, at least every 1, counting from 0 rather than
				// from Minimum, and values below Minimum are drawn at Minimum. With Minimum 1,
				// Maximum 100 and TickStep 20, marks fall at 0, 10, 20 and so on, with labels 1,
				// 20, 40, 60, 80 and 100.
				int minor = Math.Max(1, TickStep / 2);
				for (int v = 0; v <= maximum; v += minor) {
					int real = Math.Max(minimum, v);
					float x = track.Left + track.Width * (real - minimum) / (maximum - minimum);
					bool major = v % TickStep == 0 || real == minimum;
					g.DrawLine(marks, x, track.Bottom + 3, x, track.Bottom + (major ? 8 : 5));
					if (major) g.DrawString(real.ToString(), font, text, x, track.Bottom + 8, center);
				}
			}
			// The thumb grows from radius 6 to 7 while hovered or dragged, and its outline becomes
			// a thicker accent ring while focused.
			float r = hover || dragging ? 7 : 6;
			float y = CenterY;
			using (var fill = new SolidBrush(Enabled ? Color.White : StarTheme.Muted)) g.FillEllipse(fill, head - r, y - r, r * 2, r * 2);
			using (var line = new Pen(Focused ? StarTheme.Accent : StarTheme.Blend(StarTheme.Border, Color.Black, .2),
				Focused ? 2 : 1)) g.DrawEllipse(line, head - r, y - r, r * 2, r * 2);
		}
	}
}
