/*
 * Draws a text-only tab button with its own sizing and painting. Active is a plain field, so
 * assigning it does not repaint; the caller has to invalidate. Preferred width is always measured
 * in bold, so a tab keeps its size when Active switches the font. Painting clears to the parent's
 * colour, draws the label in a state-dependent colour and underlines the active tab in the accent
 * colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraveLix {
 internal sealed class TabButton : Button {
    private bool hover;
    public bool Active;
    public TabButton() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      FlatStyle = FlatStyle.Flat;
      FlatAppearance.BorderSize = 0;
      UseVisualStyleBackColor = false;
      Font = new Font("Segoe UI", 9F);
      AutoSize = true;
      this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Padding = new Padding(9, 0, 9, 0);
      Margin = Padding.Empty;
      Cursor = Cursors.Hand;
    }
    /// <summary>
    /// Bold is measured even for inactive tabs, so toggling Active never changes the width. Height
    /// is fixed at 34, and the width adds both paddings (18) plus 2 pixels of slack.
    /// </summary>
    public override Size GetPreferredSize(Size proposed) {
      int w;
      using (Font bold = new Font(Font, FontStyle.Bold))
        w = TextRenderer.MeasureText(Text, bold, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
      return new Size(w + Padding.Horizontal + 2, 34);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      Color back = Parent == null ? StarTheme.Surface : Parent.BackColor;
      e.Graphics.Clear(back);
      Color fg = Active ? StarTheme.Text : hover ? StarTheme.Blend(StarTheme.Muted, StarTheme.Text, .6) : StarTheme.Muted;
      using (Font f = new Font(Font, Active ? FontStyle.Bold : FontStyle.Regular))
        TextRenderer.DrawText(e.Graphics, Text, f, new Rectangle(0,0,Width,Height-3), fg,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
      // With Padding.Left at 9 the underline starts at x = 5 and is Width − 10 wide, running 4
      // pixels into the padding on each side of the text area.
      if (Active) using (var br = new SolidBrush(StarTheme.Accent)) e.Graphics.FillRectangle(br, Padding.Left - 4, Height - 2, Width - Padding.Horizontal + 8, 2);
      // The focus rectangle ends at Height − 4, which keeps it above the 2-pixel underline.
      if (Focused && ShowFocusCues) using (var pen = new Pen(StarTheme.Accent) { DashStyle = DashStyle.Dot }) e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 5);
    }
  }
}
