/*
 * Shows the lettering composed from Settings and turns mouse gestures into events. Each paint
 * rebuilds a LetteringArt, fits it to the control, applies zoom and pan, and stores the resulting
 * origin and scale. The mouse handlers use that stored transform to convert screen points into art
 * coordinates, so nothing can be hit until a paint has set it. The Tool field picks the gesture:
 * moving or scaling a part raises Edited on release, piece painting raises PiecePainted, and the
 * rectangle, ellipse and lasso tools raise PaintAdded with a polygon. A middle-button drag pans
 * while zoomed in, and the wheel zooms about the cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BraveLix {
    internal sealed class LetteringCanvas : Control, IZoomable {
        public LetteringSettings Settings;
        public Color InitialColor { get; set; }
        public Color NameColor { get; set; }
        /// <summary>
        /// Index of the selected part: 0 the initial, 1 the name, 2 and up the objects in order, -1
        /// none.
        /// </summary>
        public int SelectedPart;
        public bool ScaleMode;
        public event Action<int> PartSelected;
        /// <summary>
        /// Arguments are the part index, the horizontal and vertical offset in art units (vertical
        /// counted upward), then the horizontal and vertical scale factors.
        /// </summary>
        public event Action<int, double, double, double, double> Edited;
        public const int MoveTool = 0, PiecePaint = 1, RectPaint = 2, EllipsePaint = 3, LassoPaint = 4;
        public int Tool;
        public Color PaintColor = Color.FromArgb(255, 214, 102);
        public bool Uniform = true;
        public event Action<PointF[]> PaintAdded;
        public event Action<int> PiecePainted;
        /// <summary>
        /// Points of the paint gesture in art coordinates; for rectangle and ellipse only the start
        /// and current corner are kept, for the lasso the whole trail.
        /// </summary>
        private readonly List<PointF> marquee = new List<PointF>();
        private bool marking;
        private PointF markStart;

        private Point start;
        private RectangleF selectedBounds;
        /// <summary>
        /// pixelsPerMillimeter, originX and originY are the screen transform captured by OnPaint;
        /// ToArt and the hit tests in the mouse handlers invert it.
        /// </summary>
        private float pixelsPerMillimeter;
        private float originX;
        private float originY;
        private bool dragging;
        private bool panning;
        private int scaleAxis;
        private PointF pan;
        private PointF panOrigin;
        private Point panStart;
        /// <summary>
        /// Centre of the art bounds from the last paint, which ZoomAt needs to rebuild the current
        /// origin.
        /// </summary>
        private float centerX, centerY;
        public event Action ZoomChanged;
        public double Zoom { get { return zoom; } }
        public void ResetZoom() { zoom = 1.0; pan = PointF.Empty; Invalidate(); if (ZoomChanged != null) ZoomChanged(); }
        public void ZoomBy(double factor) { ZoomAt(factor, new Point(Width / 2, Height / 2)); }
        /// <summary>
        /// Clamps zoom to 1 through 16 and rewrites pan so the art point under the anchor stays
        /// under it: it rebuilds the current origin, converts the anchor to art coordinates, then
        /// picks the pan that puts that art point back at the anchor at the new scale. Nothing
        /// happens during a part drag, which depends on the transform staying fixed.
        /// </summary>
        private void ZoomAt(double factor, Point anchor) {
            double z = Math.Max(1.0, Math.Min(16.0, zoom * factor));
            if (Math.Abs(z - zoom) < 0.000001 || dragging) return;
            float oldScale = (float)(fitScale * zoom), newScale = (float)(fitScale * z);
            float px = Width / 2f - centerX * oldScale + pan.X, py = Height / 2f - centerY * oldScale + pan.Y;
            float artX = (anchor.X - px) / oldScale, artY = (anchor.Y - py) / oldScale;
            pan = new PointF(anchor.X - artX * newScale - (Width / 2f - centerX * newScale),
                             anchor.Y - artY * newScale - (Height / 2f - centerY * newScale));
            // At minimum zoom the pan is dropped so the art returns to its centred fit.
            zoom = z; if (zoom <= 1.000001) pan = PointF.Empty;
            Invalidate(); if (ZoomChanged != null) ZoomChanged();
        }
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // One wheel notch (delta 120) multiplies zoom by 1.2 and a reverse notch divides by
            // it; zooming out from 1 clamps back to 1 and is ignored.
            ZoomAt(Math.Pow(1.2, e.Delta / 120.0), e.Location);
        }
        /// <summary>
        /// fitScale stays 1 until a paint computes it.
        /// </summary>
        private double zoom = 1.0, fitScale = 1f;

        /// <summary>
        /// Live drag state: scale factors about the part's centre and offset in art units, reset at
        /// each mouse-down and reported by Edited.
        /// </summary>
        private double sx = 1, sy = 1, xMove, yMove;
        public LetteringCanvas() {
            Dock = DockStyle.Fill;
            BackColor = StarTheme.Viewport;
            InitialColor = Color.FromArgb(216, 139, 174);
            NameColor = Color.FromArgb(255, 241, 247);
            // Opaque because OnPaint clears the whole surface itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            // With complete settings the grid is drawn behind the art; otherwise the next branch
            // draws it with a prompt and stops.
            if (Settings != null && !string.IsNullOrWhiteSpace(Settings.Name)
                && !string.IsNullOrWhiteSpace(Settings.Initial))
                StarTheme.PaintGrid(e.Graphics, ClientRectangle);
            if (Settings == null || string.IsNullOrWhiteSpace(Settings.Name)
                                 || string.IsNullOrWhiteSpace(Settings.Initial)) {
                StarTheme.PaintGrid(e.Graphics, ClientRectangle);
                TextRenderer.DrawText(e.Graphics,
                    "Digite o nome e a inicial para compor o letreiro.", Font, ClientRectangle, StarTheme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }

            // An InvalidOperationException while building or drawing ends the paint with the frame
            // as drawn so far.
            try {
                using (LetteringArt art = new LetteringArt(Settings)) {
                    if (art.Initial.PointCount == 0 && art.Name.PointCount == 0) return;
                    // Fits the art bounds with 22 pixels of margin on each side, taking the
                    // smaller axis ratio and never below 0.05; a 544 by 344 control with 100 by 60
                    // bounds gives min(5, 5) = 5.
                    fitScale = Math.Max(0.05f, Math.Min((Width - 44) / art.Bounds.Width,
                                                        (Height - 44) / art.Bounds.Height));
                    centerX = art.Bounds.Left + art.Bounds.Width / 2f;
                    centerY = art.Bounds.Top + art.Bounds.Height / 2f;
                    float drawScale = (float)(fitScale * zoom);
                    // During a part drag the transform stays as it was at mouse-down, so the pixel
                    // offset measured from the start point keeps meaning the same art distance.
                    if (!dragging) { pixelsPerMillimeter = drawScale;
                        originX = Width / 2f - centerX * drawScale + pan.X;
                        originY = Height / 2f - centerY * drawScale + pan.Y; }
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.TranslateTransform(originX, originY);
                    e.Graphics.ScaleTransform(pixelsPerMillimeter, pixelsPerMillimeter);

                    // An out-of-range selection falls back to the initial. Because the art is
                    // rebuilt on every paint, the transform below only previews the drag and is
                    // gone afterwards.
                    GraphicsPath selected = SelectedPart >= 0 ? (PartPath(art, SelectedPart) ?? art.Initial) : null;
                    if (selected != null && selected.PointCount > 0 && dragging) {
                        RectangleF bounds = selected.GetBounds();
                        // Scales about the centre of the part's bounds and then shifts it, x' = cx
                        // + sx(x - cx) + xMove, with yMove negated because it counts upward while
                        // y grows downward.
                        using (Matrix m = new Matrix((float)sx, 0, 0, (float)sy,
                            (float)xMove + (bounds.Left + bounds.Width / 2) * (1 - (float)sx),
                            (float)-yMove + (bounds.Top + bounds.Height / 2) * (1 - (float)sy))) selected.Transform(m);
                    }

                    using (SolidBrush initialBrush = new SolidBrush(InitialColor))
                    using (SolidBrush nameBrush = new SolidBrush(NameColor)) {
                        if (art.Initial.PointCount > 0) e.Graphics.FillPath(initialBrush, art.Initial);
                        // Paints are clipped to the initial's outline so they colour only inside
                        // it; the previous clip is restored and released afterwards.
                        if (art.Paints.Count > 0 && art.Initial.PointCount > 0) {
                            Region keep = e.Graphics.Clip;
                            e.Graphics.SetClip(art.Initial, CombineMode.Intersect);
                            // art.Paints and art.Objects are read in step with Settings.Paints and
                            // Settings.Objects, each taking its colour from the same index.
                            for (int i = 0; i < art.Paints.Count; i++)
                                using (SolidBrush c = new SolidBrush(Settings.Paints[i].Color))
                                    e.Graphics.FillPath(c, art.Paints[i]);
                            e.Graphics.Clip = keep;
                            keep.Dispose();
                        }
                        if (art.Name.PointCount > 0) e.Graphics.FillPath(nameBrush, art.Name);
                        for (int i = 0; i < art.Objects.Count; i++) {
                            using (SolidBrush brush = new SolidBrush(Settings.Objects[i].Color))
                                e.Graphics.FillPath(brush, art.Objects[i]);
                            // Dividing the pen width by the scale gives a one-pixel outline on
                            // screen.
                            using (Pen pen = new Pen(Color.FromArgb(120, 0, 0, 0), 1f / pixelsPerMillimeter))
                                e.Graphics.DrawPath(pen, art.Objects[i]);
                        }
                    }

                    if (marking && marquee.Count > 1) {
                        // Preview of the gesture: the lasso trail as it is, or the rectangle or
                        // ellipse spanned by the start and current points, closed by repeating the
                        // first point; a two-point curve gets only the line.
                        PointF[] curve = Tool == LassoPaint ? marquee.ToArray()
                            : MarqueePolygon(markStart, marquee[marquee.Count - 1]);
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(90, PaintColor))) {
                            /* stroked in screen pixels, so only the fill follows the drawing scale */
                            using (Pen pen = new Pen(StarTheme.Accent, 1.2f / pixelsPerMillimeter)
                                   { DashStyle = DashStyle.Dash }) {
                                if (curve.Length > 2)
                                    e.Graphics.FillPolygon(fill, curve);
                                e.Graphics.DrawLines(pen, System.Linq.Enumerable.ToArray(
                                    curve.Concat(new[] { curve[0] })));
                            }
                        }
                    }

                    if (selected != null && selected.PointCount > 0 && Tool == MoveTool) {
                        RectangleF bounds = selected.GetBounds();
                        // The selection box and handles are drawn in screen pixels, and
                        // selectedBounds keeps those pixels for Handles and the handle hit test on
                        // the next mouse-down.
                        e.Graphics.ResetTransform();
                        selectedBounds = new RectangleF(originX + bounds.X * pixelsPerMillimeter,
                            originY + bounds.Y * pixelsPerMillimeter, bounds.Width * pixelsPerMillimeter,
                            bounds.Height * pixelsPerMillimeter);
                        using (Pen pen = new Pen(StarTheme.Accent, 1f) { DashStyle = DashStyle.Dash })
                            e.Graphics.DrawRectangle(pen, selectedBounds.X, selectedBounds.Y, selectedBounds.Width,
                                selectedBounds.Height);
                        if (ScaleMode)
                            foreach (PointF handle in Handles()) {
                                e.Graphics.FillRectangle(Brushes.White, handle.X - 4, handle.Y - 4, 8, 8);
                                using (Pen pen = new Pen(StarTheme.Accent))
                                    e.Graphics.DrawRectangle(pen, handle.X - 4, handle.Y - 4, 8, 8);
                            }
                    }
                }
            } catch (InvalidOperationException) { }
        }

        private static GraphicsPath PartPath(LetteringArt art, int part) {
            if (part == 0) return art.Initial;
            if (part == 1) return art.Name;
            if (part >= 2 && part - 2 < art.Objects.Count) return art.Objects[part - 2];
            return null;
        }

        /// <summary>
        /// Tests objects from last to first, then the name, then the initial, the reverse of the
        /// paint order, so the shape drawn on top wins; -1 when nothing contains the point.
        /// </summary>
        private static int HitPart(LetteringArt art, float x, float y) {
            for (int i = art.Objects.Count - 1; i >= 0; i--)
                if (art.Objects[i].IsVisible(x, y)) return 2 + i;
            if (art.Name.IsVisible(x, y)) return 1;
            if (art.Initial.IsVisible(x, y)) return 0;
            return -1;
        }

        /// <summary>
        /// Inverse of the paint transform, valid only after a paint has set the origin and scale.
        /// </summary>
        private PointF ToArt(Point p) {
            return new PointF((p.X - originX) / pixelsPerMillimeter, (p.Y - originY) / pixelsPerMillimeter);
        }

        private PointF[] MarqueePolygon(PointF a, PointF b) {
            if (Tool == RectPaint)
                return new[] { a, new PointF(b.X, a.Y), b, new PointF(a.X, b.Y) };
            // Otherwise an ellipse inscribed in the box from a to b, approximated by 64 points; a
            // = (0, 0) and b = (10, 4) give centre (5, 2) and radii 5 and 2.
            const int sides = 64;
            PointF[] points = new PointF[sides];
            float cx = (a.X + b.X) / 2f, cy = (a.Y + b.Y) / 2f;
            float rx = Math.Abs(b.X - a.X) / 2f, ry = Math.Abs(b.Y - a.Y) / 2f;
            for (int i = 0; i < sides; i++) {
                double angle = i * 2 * Math.PI / sides;
                points[i] = new PointF(cx + rx * (float)Math.Cos(angle), cy + ry * (float)Math.Sin(angle));
            }
            return points;
        }
        /// <summary>
        /// Order matters: index 0 (middle of the right edge) scales horizontally, 1 (middle of the
        /// bottom edge) vertically, and 2 (bottom-right corner) both, as OnMouseMove reads
        /// scaleAxis.
        /// </summary>
        private PointF[] Handles() {
            return new[] { new PointF(selectedBounds.Right, selectedBounds.Top + selectedBounds.Height / 2),
                           new PointF(selectedBounds.Left + selectedBounds.Width / 2, selectedBounds.Bottom),
                           new PointF(selectedBounds.Right, selectedBounds.Bottom) };
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Panning is offered only while zoomed in, since zoom 1 always resets pan.
            if (e.Button == MouseButtons.Middle && zoom > 1) { panning = true; Capture = true; panStart = e.Location; panOrigin = pan; return; }
            // pixelsPerMillimeter is zero until a paint reaches the art, so clicks before then are
            // ignored.
            if (e.Button != MouseButtons.Left || Settings == null || pixelsPerMillimeter <= 0) return;
            // RectPaint, EllipsePaint and LassoPaint all start a marquee in art coordinates, which
            // OnMouseUp finishes.
            if (Tool >= RectPaint) {
                marking = true; Capture = true;
                markStart = ToArt(e.Location);
                marquee.Clear(); marquee.Add(markStart);
                Invalidate();
                return;
            }
            try {
                using (LetteringArt art = new LetteringArt(Settings)) {
                    if (Tool == PiecePaint) {
                        PointF dot = ToArt(e.Location);
                        int part = HitPart(art, dot.X, dot.Y);
                        if (part >= 0 && PiecePainted != null) PiecePainted(part);
                        return;
                    }
                    scaleAxis = -1;
                    // A handle counts as hit within 10 pixels of its centre on both axes; grabbing
                    // one keeps the current selection and scales it instead of moving it.
                    if (ScaleMode && SelectedPart >= 0) {
                        PointF[] handles = Handles();
                        for (int i = 0; i < handles.Length; i++)
                            if (Math.Abs(e.X - handles[i].X) < 10
                                && Math.Abs(e.Y - handles[i].Y) < 10) { scaleAxis = i; break; }
                    }
                    if (scaleAxis < 0) {
                        float x = (e.X - originX) / pixelsPerMillimeter, y = (e.Y - originY) / pixelsPerMillimeter;
                        int part = HitPart(art, x, y);
                        // A click on empty space clears the selection, raising PartSelected(-1)
                        // only if something was selected, and starts no drag.
                        if (part < 0) { if (SelectedPart >= 0) { SelectedPart = -1; if (PartSelected != null) PartSelected(-1); Invalidate(); } return; }
                        SelectedPart = part;
                        if (PartSelected != null) PartSelected(SelectedPart);
                    }
                    dragging = true;
                    Capture = true;
                    start = e.Location;
                    // Resetting here makes each drag report only its own change.
                    xMove = yMove = 0;
                    sx = sy = 1;
                    Invalidate();
                }
            } catch (InvalidOperationException) { }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (panning) { pan = new PointF(panOrigin.X + e.X - panStart.X, panOrigin.Y + e.Y - panStart.Y); Invalidate(); return; }
            if (marking) {
                PointF point = ToArt(e.Location);
                // The lasso adds a point only after the pointer moves more than 0.3 art units
                // (summed over both axes), keeping the trail free of near-duplicates; the other
                // tools just replace the second corner.
                if (Tool == LassoPaint) {
                    PointF last = marquee[marquee.Count - 1];
                    if (Math.Abs(last.X - point.X) + Math.Abs(last.Y - point.Y) > 0.3f) marquee.Add(point);
                } else if (marquee.Count > 1) marquee[1] = point;
                else marquee.Add(point);
                Invalidate();
                return;
            }
            if (!dragging) return;
            double dx = e.X - start.X, dy = e.Y - start.Y;
            if (scaleAxis < 0) {
                // Screen pixels become art units through the fixed scale, with y negated so upward
                // drags are positive.
                xMove = dx / pixelsPerMillimeter;
                yMove = -dy / pixelsPerMillimeter;
            } else if (Uniform) {
                double drag = scaleAxis == 0 ? dx : scaleAxis == 1 ? dy : (dx + dy) / 2.0;
                // Scale grows exponentially with the drag: 105 pixels one way gives e ≈ 2.72 and
                // 105 the other way about 0.37; the corner handle averages both axes.
                sx = sy = Math.Exp(drag / 105.0);
            } else {
                // Edge handles leave the other axis at 1, while the corner scales each axis by its
                // own drag.
                sx = scaleAxis == 1 ? 1 : Math.Exp(dx / 105.0);
                sy = scaleAxis == 0 ? 1 : Math.Exp(dy / 105.0);
            }
            // Factors are clamped to 0.1 through 5.
            sx = Math.Max(0.1, Math.Min(5.0, sx));
            sy = Math.Max(0.1, Math.Min(5.0, sy));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (panning) { panning = false; Capture = false; return; }
            if (marking) {
                // marking is cleared before capture is released so OnMouseCaptureChanged doesn't
                // wipe the marquee before it is used; the drag branch below keeps the same order.
                marking = false;
                Capture = false;
                if (marquee.Count > 1 && Settings != null) {
                    PointF[] curve = Tool == LassoPaint ? marquee.ToArray()
                        : MarqueePolygon(markStart, marquee[marquee.Count - 1]);
                    RectangleF span = new RectangleF(curve.Min(v => v.X), curve.Min(v => v.Y),
                        curve.Max(v => v.X) - curve.Min(v => v.X),
                        curve.Max(v => v.Y) - curve.Min(v => v.Y));
                    // Gestures with fewer than three points or a span not above 0.8 art units on
                    // both axes are dropped; accepted polygons are shifted by (InitialX,
                    // -InitialY) before PaintAdded.
                    if (curve.Length >= 3 && span.Width > 0.8f && span.Height > 0.8f && PaintAdded != null) {
                        float ox = (float)Settings.InitialX, oy = (float)(-Settings.InitialY);
                        PaintAdded(curve.Select(v => new PointF(v.X - ox, v.Y - oy)).ToArray());
                    }
                }
                marquee.Clear();
                Invalidate();
                return;
            }
            if (!dragging) return;
            dragging = false;
            Capture = false;
            // Raised on every drag release, even with no movement (zero offsets, unit scales);
            // applying the change is left to the handler.
            if (Edited != null) Edited(SelectedPart, xMove, yMove, sx, sy);
            Invalidate();
        }

        /// <summary>
        /// Losing capture any other way cancels a pan, drag or marquee without raising Edited or
        /// PaintAdded.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            if (!Capture) panning = false;
            if (!Capture && dragging) { dragging = false; Invalidate(); }
            if (!Capture && marking) { marking = false; marquee.Clear(); Invalidate(); }
        }
    }
}
