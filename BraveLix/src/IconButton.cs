/*
 * Draws a small owner-painted, focusable toolbar button whose icon is one of many vector glyphs
 * chosen by the ToolGlyph passed to the constructor. The mouse handlers and the Active setter only
 * update the hover, pressed and active flags and invalidate. OnPaint reads those flags, along with
 * Enabled and Focused, to choose a background fill and an ink colour. It then draws the glyph
 * around the control's centre with one shared round-capped pen and one brush. Glyph coordinates
 * are fixed pixel offsets of roughly ±8 from the centre, so they fit the 30×28 default size. Space
 * or Enter raises Click, so the keyboard triggers the same action as the mouse.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraveLix {
 internal sealed class IconButton : Control {
    private readonly ToolGlyph glyph;
    private bool hover;
    private bool pressed;
    private bool active;
    /// <summary>
    /// The setter repaints on every assignment, even when the value is unchanged. Active outranks
    /// pressed and hover in both the fill and the ink colour.
    /// </summary>
    public bool Active { get { return active; } set { active = value; this.Invalidate(); }
    }
    public IconButton(ToolGlyph glyph) {
      this.glyph = glyph;
      Size = new Size(30, 28);
      Margin = new Padding(0, 0, 2, 0);
      Cursor = Cursors.Hand;
      TabStop = true;
      // Selectable and TabStop let the control take focus, which OnKeyDown and the dotted focus
      // outline depend on. AllPaintingInWmPaint skips the separate background erase, so OnPaint
      // must clear the whole surface itself.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    /// <summary>
    /// Leaving also clears pressed, so a drag that starts on the button and exits does not leave it
    /// drawn pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; pressed = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // Clearing to the parent's colour makes the area outside the outline path match the panel.
      // StarTheme.Surface is used when there is no parent.
      Color panelBack = Parent == null ? StarTheme.Surface : Parent.BackColor;
      g.Clear(panelBack);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The half-pixel inset puts a 1-pixel outline on pixel centres, so the antialiased stroke
      // stays inside the control's bounds.
      RectangleF rect = new RectangleF(.5f, .5f, Width - 1f, Height - 1f);
      // Priority is active, then pressed, then hover (only while enabled), then the panel colour.
      // An active button that is being pressed therefore still shows Selected.
      Color fill = active ? StarTheme.Selected : pressed ? StarTheme.Blend(StarTheme.Button, Color.Black, .15) : hover && Enabled ? StarTheme.Button : panelBack;
      using (GraphicsPath path = StarTheme.Round(rect, 6.0f)) {
        using (SolidBrush br = new SolidBrush(fill)) g.FillPath(br, path);
        if (active) using (Pen p = new Pen(StarTheme.Accent)) g.DrawPath(p, path);
        // The dotted focus outline is drawn over the same path after the solid active outline.
        if (Focused && ShowFocusCues) using (Pen p = new Pen(StarTheme.Accent) { DashStyle = DashStyle.Dot }) g.DrawPath(p, path);
      }
      // Disabled is tested first, so a disabled button that is also active still gets the faded
      // ink.
      Color ink = !Enabled ? StarTheme.Blend(panelBack, StarTheme.Muted, .45) : active ? StarTheme.Blend(StarTheme.Accent, Color.White, .35) : StarTheme.Text;
      // Half-pixel centres are possible: the 30×28 default gives cx = 15 and cy = 14.
      float cx = Width / 2f, cy = Height / 2f;
      using (Pen p = new Pen(ink, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
      using (SolidBrush brush = new SolidBrush(ink)) {
        switch (glyph) {
          case ToolGlyph.Hand:
            // Draws a four-way cross; the following four polylines add an arrowhead at each of its
            // ends.
            g.DrawLine(p, cx - 7, cy, cx + 7, cy); g.DrawLine(p, cx, cy - 7, cx, cy + 7);
            g.DrawLines(p, new PointF[] { new PointF(cx-4.5f, cy-2.5f), new PointF(cx-7, cy), new PointF(cx-4.5f, cy+2.5f) });
            g.DrawLines(p, new PointF[] { new PointF(cx+4.5f, cy-2.5f), new PointF(cx+7, cy), new PointF(cx+4.5f, cy+2.5f) });
            g.DrawLines(p, new PointF[] { new PointF(cx-2.5f, cy-4.5f), new PointF(cx, cy-7), new PointF(cx+2.5f, cy-4.5f) });
            g.DrawLines(p, new PointF[] { new PointF(cx-2.5f, cy+4.5f), new PointF(cx, cy+7), new PointF(cx+2.5f, cy+4.5f) }); break;
          case ToolGlyph.Brush:
            g.DrawLine(p, cx + 6, cy - 7, cx - 1, cy + 0);
            // The two Béziers start and end at (cx-1, cy-1), forming a closed leaf shape that is
            // filled as the brush tip below the handle line.
            using (GraphicsPath path = new GraphicsPath()) { path.AddBezier(cx - 1, cy - 1, cx + 1.5f, cy + 1.5f, cx - 1, cy + 5, cx - 6f, cy + 6.5f); path.AddBezier(cx - 6f, cy + 6.5f, cx - 5.5f, cy + 3, cx - 5, cy + .5f, cx - 1, cy - 1); g.FillPath(brush, path); }
            break;
          case ToolGlyph.Eraser:
            using (GraphicsPath path = new GraphicsPath()) { path.AddPolygon(new PointF[] { new PointF(cx - 7, cy + 2), new PointF(cx + 1, cy - 6), new PointF(cx + 7, cy), new PointF(cx - 1, cy + 8) }); g.DrawPath(p, path); }
            // A smaller polygon that shares the outline's left and bottom corners is filled,
            // shading one end of the eraser.
            using (GraphicsPath path = new GraphicsPath()) { path.AddPolygon(new PointF[] { new PointF(cx - 7, cy + 2), new PointF(cx - 3, cy - 2), new PointF(cx + 3, cy + 4), new PointF(cx - 1, cy + 8) }); g.FillPath(brush, path); }
            g.DrawLine(p, cx - 1, cy + 8, cx + 7, cy + 8); break;
          case ToolGlyph.ZoomIn: case ToolGlyph.ZoomOut:
            // The lens bounding box spans cx-7 to cx+4, so its centre is (cx-1.5, cy-1.5). The
            // minus bar and ZoomIn's vertical bar both pass through that centre, and the handle
            // starts just outside the rim.
            g.DrawEllipse(p, cx - 7, cy - 7, 11, 11); g.DrawLine(p, cx + 2.5f, cy + 2.5f, cx + 7, cy + 7); g.DrawLine(p, cx - 4, cy - 1.5f, cx + 1, cy - 1.5f); if (glyph == ToolGlyph.ZoomIn) g.DrawLine(p, cx - 1.5f, cy - 4, cx - 1.5f, cy + 1); break;
          case ToolGlyph.Line: g.DrawLine(p, cx - 6, cy + 6, cx + 6, cy - 6); g.FillEllipse(brush, cx - 8, cy + 4, 4, 4); g.FillEllipse(brush, cx + 4, cy - 8, 4, 4); break;
          case ToolGlyph.RectSelect: using (Pen pd = new Pen(ink, 1.4f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pd, cx - 7, cy - 5.5f, 14, 11); break;
          case ToolGlyph.Lasso: using (Pen pd = new Pen(ink, 1.4f) { DashStyle = DashStyle.Dash }) g.DrawEllipse(pd, cx - 7, cy - 7, 14, 9); g.DrawBezier(p, cx - 3, cy + 2, cx - 5, cy + 4, cx - 1, cy + 5, cx - 3, cy + 8); break;
          case ToolGlyph.Wand: g.DrawLine(p, cx - 7, cy + 7, cx + 2, cy - 2); g.DrawLine(p, cx + 5, cy - 8, cx + 5, cy - 3); g.DrawLine(p, cx + 2.5f, cy - 5.5f, cx + 7.5f, cy - 5.5f); g.DrawLine(p, cx + 7, cy, cx + 8, cy + 1); g.DrawLine(p, cx - 1, cy - 8, cx, cy - 7); break;
          case ToolGlyph.Fit:
            // a is the half-width of the bracket square and L is the length of each corner arm.
            float a = 7f, L = 3.5f;
            g.DrawLines(p, new PointF[] { new PointF(cx - a, cy - a + L), new PointF(cx - a, cy - a), new PointF(cx - a + L, cy - a) });
            g.DrawLines(p, new PointF[] { new PointF(cx + a - L, cy - a), new PointF(cx + a, cy - a), new PointF(cx + a, cy - a + L) });
            g.DrawLines(p, new PointF[] { new PointF(cx + a, cy + a - L), new PointF(cx + a, cy + a), new PointF(cx + a - L, cy + a) });
            g.DrawLines(p, new PointF[] { new PointF(cx - a + L, cy + a), new PointF(cx - a, cy + a), new PointF(cx - a, cy + a - L) }); break;
          case ToolGlyph.Trash:
            g.DrawLine(p, cx - 7, cy - 5, cx + 7, cy - 5); g.DrawLines(p, new PointF[] { new PointF(cx - 2.5f, cy - 5), new PointF(cx - 2.5f, cy - 7.5f), new PointF(cx + 2.5f, cy - 7.5f), new PointF(cx + 2.5f, cy - 5) });
            g.DrawLines(p, new PointF[] { new PointF(cx - 5.5f, cy - 5), new PointF(cx - 4.5f, cy + 7.5f), new PointF(cx + 4.5f, cy + 7.5f), new PointF(cx + 5.5f, cy - 5) });
            g.DrawLine(p, cx - 1.8f, cy - 2, cx - 1.5f, cy + 5); g.DrawLine(p, cx + 1.8f, cy - 2, cx + 1.5f, cy + 5); break;
          case ToolGlyph.Undo: case ToolGlyph.Redo:
            // Save and Restore keep the mirror transform from affecting anything drawn afterwards.
            GraphicsState state = g.Save();
            // Translating by 2·cx and scaling x by -1 maps x to 2·cx − x, mirroring about the
            // vertical centre line. With width 30, x = 10 maps to 20.
            if (glyph == ToolGlyph.Redo) { g.TranslateTransform(cx * 2, 0); g.ScaleTransform(-1, 1); }
            // The arc runs 200° clockwise from 180°, since y points down. The polyline is an
            // arrowhead at its left end.
            g.DrawArc(p, cx - 6, cy - 5, 13, 12, 180, 200); g.DrawLines(p, new PointF[] { new PointF(cx - 9, cy - 1), new PointF(cx - 6, cy + 2), new PointF(cx - 3, cy - 1) });
            g.Restore(state); break;
          case ToolGlyph.FillSelection: using (Pen pd = new Pen(ink, 1.3f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pd, cx - 7.5f, cy - 6.5f, 15, 13); g.FillRectangle(brush, cx - 4.5f, cy - 3.5f, 9, 7); break;
          case ToolGlyph.ClearSelection: using (Pen pd = new Pen(ink, 1.3f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pd, cx - 7.5f, cy - 6.5f, 15, 13); g.DrawLine(p, cx - 3, cy - 2.5f, cx + 3, cy + 2.5f); g.DrawLine(p, cx + 3, cy - 2.5f, cx - 3, cy + 2.5f); break;
          case ToolGlyph.AreaShrink: case ToolGlyph.AreaGrow: using (Pen pd = new Pen(ink, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pd, cx - 7.5f, cy - 6.5f, 15, 13); g.DrawLine(p, cx - 3.5f, cy, cx + 3.5f, cy); if (glyph == ToolGlyph.AreaGrow) g.DrawLine(p, cx, cy - 3.5f, cx, cy + 3.5f); break;
          case ToolGlyph.Duplicate:
            using (GraphicsPath path = StarTheme.Round(new RectangleF(cx - 7.5f, cy - 7.5f, 10, 10), 2)) g.DrawPath(p, path);
            // The front square is first filled with the button's current fill, which hides the
            // back square's lines beneath it before its outline is drawn.
            using (GraphicsPath path = StarTheme.Round(new RectangleF(cx - 2.5f, cy - 2.5f, 10, 10), 2)) { using (SolidBrush bg = new SolidBrush(fill)) g.FillPath(bg, path); g.DrawPath(p, path); }
            g.DrawLine(p, cx + 2.5f, cy, cx + 2.5f, cy + 5); g.DrawLine(p, cx, cy + 2.5f, cx + 5, cy + 2.5f); break;
          case ToolGlyph.FlipHorizontal: case ToolGlyph.FlipVertical:
            // For FlipVertical, rotating 90° about the centre turns the horizontal-flip drawing
            // into a vertical one.
            GraphicsState fstate = g.Save(); if (glyph == ToolGlyph.FlipVertical) { g.TranslateTransform(cx, cy); g.RotateTransform(90); g.TranslateTransform(-cx, -cy); }
            using (Pen pd = new Pen(ink, 1.1f) { DashStyle = DashStyle.Dash }) g.DrawLine(pd, cx, cy - 8, cx, cy + 8);
            g.FillPolygon(brush, new PointF[] { new PointF(cx - 2, cy - 6), new PointF(cx - 2, cy + 6), new PointF(cx - 8, cy + 6) });
            g.DrawPolygon(p, new PointF[] { new PointF(cx + 2, cy - 6), new PointF(cx + 2, cy + 6), new PointF(cx + 8, cy + 6) });
            g.Restore(fstate); break;
          case ToolGlyph.RotateLeft: case ToolGlyph.RotateRight:
            // RotateLeft reuses the clockwise drawing, mirrored about the vertical centre line in
            // the same way as Redo.
            GraphicsState rstate = g.Save(); if (glyph == ToolGlyph.RotateLeft) { g.TranslateTransform(cx * 2, 0); g.ScaleTransform(-1, 1); }
            g.DrawArc(p, cx - 7, cy - 7, 14, 14, 150, 270);
            // The arc ends at 150° + 270° = 420°, which is 60°. cos is 0.5 and sin is about 0.866,
            // so the tip lands at about (cx+3.5, cy+6.06) on the radius-7 circle.
            double angle = (150 + 270) * Math.PI / 180;
            PointF tip = new PointF(cx + 7 * (float)Math.Cos(angle), cy + 7 * (float)Math.Sin(angle));
            // travel is the arc's direction at its end and outward points away from the
            // centre; each barb steps 3.5 back along the arc and 3 inward or outward.
            PointF travel = new PointF(-(float)Math.Sin(angle), (float)Math.Cos(angle));
            PointF outward = new PointF((float)Math.Cos(angle), (float)Math.Sin(angle));
            g.DrawLines(p, new PointF[] { new PointF(tip.X - 3.5f * travel.X + 3 * outward.X, tip.Y - 3.5f * travel.Y + 3 * outward.Y), tip, new PointF(tip.X - 3.5f * travel.X - 3 * outward.X, tip.Y - 3.5f * travel.Y - 3 * outward.Y) });
            g.FillRectangle(brush, cx - 2, cy - 2, 4, 4);
            g.Restore(rstate); break;
          case ToolGlyph.ScaleDown: case ToolGlyph.ScaleUp:
            using (Pen pd = new Pen(ink, 1.1f)) g.DrawRectangle(pd, cx - 7.5f, cy - 7.5f, 15, 15);
            g.FillRectangle(brush, cx - 6, cy + 1.5f, 4.5f, 4.5f);
            bool up = glyph == ToolGlyph.ScaleUp;
            PointF arrowFrom = up ? new PointF(cx - 1, cy + 1) : new PointF(cx + 5, cy - 5);
            PointF arrowTo = up ? new PointF(cx + 5, cy - 5) : new PointF(cx, cy);
            g.DrawLine(p, arrowFrom, arrowTo);
            // The signs point from the tip back toward the start. For ScaleUp the line runs from
            // (cx-1, cy+1) to (cx+5, cy-5), giving sx = -3.5 and sy = +3.5, so the barbs run left
            // and down from the top-right tip.
            float sx = Math.Sign(arrowFrom.X - arrowTo.X) * 3.5f, sy = Math.Sign(arrowFrom.Y - arrowTo.Y) * 3.5f;
            g.DrawLine(p, arrowTo.X, arrowTo.Y, arrowTo.X + sx, arrowTo.Y);
            g.DrawLine(p, arrowTo.X, arrowTo.Y, arrowTo.X, arrowTo.Y + sy); break;
          // The pie starts at 90° (straight down) and sweeps 180° clockwise through the left side,
          // filling the left half of the circle.
          case ToolGlyph.InvertInk: g.FillPie(brush, cx - 7, cy - 7, 14, 14, 90, 180); g.DrawEllipse(p, cx - 7, cy - 7, 14, 14); break;
          // The inner rectangle is repainted in the fill colour to cut a hole in the solid block.
          // The dashed fill-coloured edge then breaks the ink along the hole's border.
          case ToolGlyph.InvertSelection: g.FillRectangle(brush, cx - 8, cy - 7, 16, 14); using (SolidBrush bg = new SolidBrush(fill)) g.FillRectangle(bg, cx - 4, cy - 3, 8, 6); using (Pen pd = new Pen(fill, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pd, cx - 4, cy - 3, 8, 6); break;
          case ToolGlyph.SelectAll:
            using (Pen pd = new Pen(ink, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pd, cx - 7, cy - 6, 14, 12);
            PointF[] corners = new PointF[] { new PointF(cx - 7, cy - 6), new PointF(cx + 7, cy - 6), new PointF(cx + 7, cy + 6), new PointF(cx - 7, cy + 6) };
            // Each handle is a 4×4 square centred on a corner of the dashed rectangle.
            foreach (PointF corner in corners) g.FillRectangle(brush, corner.X - 2, corner.Y - 2, 4, 4); break;
        }
      }
    }
  }
}
