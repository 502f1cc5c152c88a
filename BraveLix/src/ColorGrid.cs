/*
 * Draws a fixed palette as a grid of square swatches and lets a click pick one, outlining the
 * chosen swatch and raising ColorChanged so listeners can read Selected. Painting and hit-testing
 * both place cells through CellAt, so the drawn squares and the clickable squares match.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraveLix {
    internal sealed class ColorGrid : Control {
        /// <summary>
        /// Twenty-six colors, which is exactly two rows of Columns; with that the constructor sizes
        /// the control to 13 × 19 + 2 = 249 by 2 × 19 + 2 = 40 pixels.
        /// </summary>
        public static readonly Color[] Palette = {
            Color.FromArgb(255, 255, 255), Color.FromArgb(255, 241, 247), Color.FromArgb(255, 214, 102),
            Color.FromArgb(255, 170, 60), Color.FromArgb(255, 112, 67), Color.FromArgb(229, 57, 53),
            Color.FromArgb(216, 27, 96), Color.FromArgb(240, 98, 146), Color.FromArgb(216, 139, 174),
            Color.FromArgb(171, 135, 243), Color.FromArgb(126, 87, 194), Color.FromArgb(63, 81, 181),
            Color.FromArgb(30, 136, 229), Color.FromArgb(79, 195, 247), Color.FromArgb(38, 198, 218),
            Color.FromArgb(0, 150, 136), Color.FromArgb(102, 187, 106), Color.FromArgb(46, 125, 50),
            Color.FromArgb(205, 220, 57), Color.FromArgb(141, 110, 99), Color.FromArgb(93, 64, 55),
            Color.FromArgb(189, 189, 189), Color.FromArgb(97, 97, 97), Color.FromArgb(20, 20, 24),
            Color.FromArgb(212, 175, 55), Color.FromArgb(192, 192, 192) };
        private const int Cell = 17, Gap = 2, Columns = 13;
        public event Action ColorChanged;
        private int selected = 2;
        public Color Selected { get { return Palette[selected]; } }
        public ColorGrid() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // Rows use integer division, so Palette.Length must stay a multiple of Columns or the
            // last partial row is cut off.
            Size = new Size(Columns * (Cell + Gap) + Gap, (Palette.Length / Columns) * (Cell + Gap) + Gap);
            Cursor = Cursors.Hand;
            Margin = new Padding(0, 3, 10, 0);
        }
        /// <summary>
        /// Maps a palette index to its square at column i % Columns and row i / Columns, offset by
        /// the leading Gap; index 14 lands at column 1, row 1, so its top-left corner is (21, 21).
        /// </summary>
        private Rectangle CellAt(int i) {
            return new Rectangle(Gap + i % Columns * (Cell + Gap), Gap + i / Columns * (Cell + Gap), Cell, Cell);
        }
        protected override void OnPaint(PaintEventArgs e) {
            using (SolidBrush back = new SolidBrush(Parent != null ? Parent.BackColor : BackColor))
                e.Graphics.FillRectangle(back, ClientRectangle);
            for (int i = 0; i < Palette.Length; i++) {
                Rectangle rect = CellAt(i);
                using (SolidBrush brush = new SolidBrush(Palette[i]))
                    e.Graphics.FillRectangle(brush, rect);
                // The selected swatch gets a 2 px accent border and the rest a faint translucent
                // white one; width and height are reduced by one so the outline stays inside the
                // cell.
                using (Pen pen = new Pen(i == selected ? StarTheme.Accent : Color.FromArgb(70, 255, 255, 255), i == selected ? 2f : 1f))
                    e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // The first cell containing the click becomes selected; clicks in the gaps match
            // nothing and change nothing, while clicking the already selected cell still raises
            // ColorChanged.
            for (int i = 0; i < Palette.Length; i++)
                if (CellAt(i).Contains(e.Location)) { selected = i; Invalidate(); if (ColorChanged != null) ColorChanged(); return; }
        }
    }
}
