using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace BraveLix {
    /// <summary>
    /// The 2D surface of a stamp, cutter or mold image. It draws the mask as the outline the 3D
    /// model follows and turns mouse input into brush dabs and selections. It never edits the mask
    /// itself; owners react to PaintMask, ApplyRegion, ReplaceRegion and the stroke events, and
    /// send the new mask back through RefreshMask.
    /// </summary>
    internal sealed class Artwork : Control, IZoomable {
        /// <summary>
        /// BrushMode values, in the order of the tool column's glyphs.
        /// </summary>
        public const int BrushTool = 0, EraserTool = 1, LineTool = 2, RectTool = 3, LassoTool = 4, WandTool = 5, HandTool = 6;
        /// <summary>
        /// Raised once per dab with the pixel holding the dab centre and true to ink or false to
        /// erase. The pixel may lie outside the image.
        /// </summary>
        public event Action<int, int, bool> PaintMask;
        /// <summary>
        /// Receives a copy of the selection, so the handler may keep or change it without touching
        /// this control's selection.
        /// </summary>
        public event Action<bool[], bool> ApplyRegion;
        /// <summary>
        /// The first array marks the pixels to clear and the second the pixels to ink. Both are
        /// imageW × imageH, row-major.
        /// </summary>
        public event Action<bool[], bool[]> ReplaceRegion;
        /// <summary>
        /// Raised once when a brush stroke or a line ends, including when capture is lost partway
        /// through a stroke.
        /// </summary>
        public event EventHandler StrokeFinished;
        /// <summary>
        /// Raised on every mouse move while a selection is dragged. The ink itself only moves on
        /// release.
        /// </summary>
        public event EventHandler StrokeSliding;
        public event EventHandler SelectionEdited;
        public event Action ZoomChanged;
        /// <summary>
        /// Also the spacing between dabs along a drag. Values below 1 space dabs one pixel apart.
        /// </summary>
        public int BrushRadius = 4;
        private int mode;
        private Mask mask;
        private List<ContourPoint[]> outline = new List<ContourPoint[]>();
        private Bitmap colors, selectionView;
        private bool[] selection;
        private int imageW, imageH;
        /// <summary>
        /// zoom is the user factor, 1..16. scale is screen pixels per image pixel, fit × zoom, and
        /// only Fit sets it.
        /// </summary>
        private double zoom = 1, scale = 1;
        /// <summary>
        /// pan is in screen pixels. origin is where image point (0, 0) lands on screen.
        /// </summary>
        private PointF pan, panOrigin, origin;
        private Point panStart;
        private bool panning, stroking, moving, marking;
        private readonly List<PointF> marquee = new List<PointF>();
        private PointF markStart, moveStart, lastDab;

        public Artwork() {
            Dock = DockStyle.Fill;
            BackColor = StarTheme.Viewport;
            AllowDrop = true;
            // Opaque is safe because OnPaint always clears the whole client area first.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int BrushMode {
            get { return mode; }
            // Switching tools abandons any drag or marquee under way and raises no stroke or
            // selection event.
            set { mode = value; stroking = moving = marking = false; marquee.Clear(); Cursor = value == HandTool ? Cursors.Hand : Cursors.Cross; Invalidate(); }
        }

        /// <summary>
        /// imageW × imageH, row-major; null when nothing is selected.
        /// </summary>
        public bool[] SelectionPixels { get { return selection; } }

        public double Zoom { get { return zoom; } }
        public void ZoomBy(double factor) { ZoomAt(factor, new Point(Width / 2, Height / 2)); }
        public void ResetZoom() { zoom = 1; pan = PointF.Empty; Invalidate(); if (ZoomChanged != null) ZoomChanged(); }

        /// <summary>
        /// Keeps the image point under the anchor in place. Zoom stays within 1..16, and at 1 the
        /// image is fitted again.
        /// </summary>
        private void ZoomAt(double factor, Point anchor) {
            // A factor that leaves zoom unchanged, for example at 1 or 16, returns early and
            // raises no ZoomChanged.
            double z = Math.Max(1, Math.Min(16, zoom * factor));
            if (Math.Abs(z - zoom) < 1e-6) return;
            // This first Fit makes scale and origin match the old zoom before the anchor is turned
            // into image coordinates.
            Fit();
            float ix = (anchor.X - origin.X) / (float)scale, iy = (anchor.Y - origin.Y) / (float)scale;
            zoom = z;
            Fit();
            // pan grows by the gap between the anchor and where the same image point lands at the
            // new scale. At zoom 1 pan is dropped, so the image is centred again.
            pan = zoom <= 1.000001 ? PointF.Empty : new PointF(pan.X + anchor.X - (origin.X + ix * (float)scale), pan.Y + anchor.Y - (origin.Y + iy * (float)scale));
            Invalidate(); if (ZoomChanged != null) ZoomChanged();
        }

        /// <summary>
        /// The image fits the control with a 22 px margin, then zoom and pan apply.
        /// </summary>
        private void Fit() {
            if (imageW == 0 || imageH == 0) return;
            // For example, a 544 × 444 control and a 100 × 100 image give min(5, 4) = 4. The 0.01
            // floor keeps scale positive when the control is narrower than the margins.
            double fit = Math.Max(0.01, Math.Min((Width - 44.0) / imageW, (Height - 44.0) / imageH));
            scale = fit * zoom;
            origin = new PointF((float)(Width / 2.0 - imageW * scale / 2 + pan.X), (float)(Height / 2.0 - imageH * scale / 2 + pan.Y));
        }

        /// <summary>
        /// Fit runs on every conversion because size, zoom or pan may have changed since the last
        /// paint.
        /// </summary>
        private PointF ToImage(Point p) { Fit(); return new PointF((float)((p.X - origin.X) / scale), (float)((p.Y - origin.Y) / scale)); }

        public void RefreshMask(Mask next, double lineCurve) {
            // Only a size change resets the selection and view, since a selection must stay imageW
            // × imageH.
            bool resized = next.W != imageW || next.H != imageH;
            mask = next; imageW = next.W; imageH = next.H;
            // Dropping the colour bitmap returns the control to outline mode.
            if (colors != null) { colors.Dispose(); colors = null; }
            outline = Contours.Trace(next, lineCurve);
            if (resized) { SetSelection(null); zoom = 1; pan = PointF.Empty; }
            Invalidate();
        }

        /// <summary>
        /// Colour mode for the modular cutter: rgb holds 3 bytes a pixel, rows from the top. The
        /// brush and selections don't apply here.
        /// </summary>
        public void ShowColors(int w, int h, byte[] rgb) {
            if (colors != null) colors.Dispose();
            colors = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var data = colors.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // Stride can exceed w × 3, and the padding bytes past the pixels stay zero.
            var row = new byte[data.Stride];
            for (int y = 0; y < h; y++) {
                // GDI+ keeps blue first.
                for (int x = 0; x < w; x++) { int i = (y * w + x) * 3; row[x * 3] = rgb[i + 2]; row[x * 3 + 1] = rgb[i + 1]; row[x * 3 + 2] = rgb[i]; }
                // The copy goes row by row because each bitmap row starts Stride bytes after the
                // previous one.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            colors.UnlockBits(data);
            // The size is compared before imageW and imageH are overwritten.
            if (w != imageW || h != imageH) { zoom = 1; pan = PointF.Empty; }
            // With mask null the mouse handlers return early, which turns the tools off in colour
            // mode.
            imageW = w; imageH = h; mask = null; outline.Clear();
            SetSelection(null);
            Invalidate();
        }

        public void ClearMask() {
            // A size of zero makes Fit return without changing anything, and OnPaint shows the
            // placeholder.
            mask = null; outline.Clear(); imageW = imageH = 0;
            if (colors != null) { colors.Dispose(); colors = null; }
            SetSelection(null);
            Invalidate();
        }

        private void SetSelection(bool[] value) {
            // An all-false array counts as no selection, so selection is either null or holds at
            // least one pixel.
            selection = value != null && value.Any(v => v) ? value : null;
            if (selectionView != null) { selectionView.Dispose(); selectionView = null; }
            if (selection != null) {
                selectionView = new Bitmap(imageW, imageH, PixelFormat.Format32bppArgb);
                var data = selectionView.LockBits(new Rectangle(0, 0, imageW, imageH), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var pixels = new int[imageW * imageH];
                int tint = Color.FromArgb(90, StarTheme.Accent).ToArgb();
                for (int i = 0; i < pixels.Length; i++) if (selection[i]) pixels[i] = tint;
                // The pixels are copied row by row against Stride.
                for (int y = 0; y < imageH; y++) System.Runtime.InteropServices.Marshal.Copy(pixels, y * imageW, data.Scan0 + y * data.Stride, imageW);
                selectionView.UnlockBits(data);
            }
            Invalidate();
        }

        /// <summary>
        /// Raises ApplyRegion with the selection; with nothing selected it does nothing.
        /// </summary>
        public void ApplySelection(bool on) {
            if (selection == null || mask == null || ApplyRegion == null) return;
            // The array is cloned so that the handler cannot alter the live selection.
            ApplyRegion((bool[])selection.Clone(), on);
        }

        public void FlipSelection(bool horizontal) {
            int x0, y0, x1, y1;
            if (!SelectionBounds(out x0, out y0, out x1, out y1)) return;
            // This mirrors within the bounding box. With x0 = 2 and x1 = 5, the centre 2.5 reads
            // from 5.5, so pixel 2 takes pixel 5.
            Transform((x, y) => horizontal ? new PointF(x0 + x1 + 1 - x, y) : new PointF(x, y0 + y1 + 1 - y));
        }

        /// <summary>
        /// Turns the selected ink a quarter turn about the selection's centre, clockwise on screen
        /// when right.
        /// </summary>
        public void RotateSelection(bool right) {
            int x0, y0, x1, y1;
            if (!SelectionBounds(out x0, out y0, out x1, out y1)) return;
            // The centre is in pixel-edge coordinates. For example, x0 = 2 and x1 = 5 give 4.
            float cx = (x0 + x1 + 1) / 2f, cy = (y0 + y1 + 1) / 2f;
            // Inverse mapping: the source of a target point.
            Transform((x, y) => right ? new PointF(cx + (y - cy), cy - (x - cx)) : new PointF(cx - (y - cy), cy + (x - cx)));
        }

        public void ScaleSelection(double factor) {
            int x0, y0, x1, y1;
            // A factor of zero or less does nothing. A factor of 2 makes each target read from
            // half its distance to the centre, which doubles the size.
            if (!SelectionBounds(out x0, out y0, out x1, out y1) || factor <= 0) return;
            float cx = (x0 + x1 + 1) / 2f, cy = (y0 + y1 + 1) / 2f;
            Transform((x, y) => new PointF(cx + (float)((x - cx) / factor), cy + (float)((y - cy) / factor)));
        }

        private bool SelectionBounds(out int x0, out int y0, out int x1, out int y1) {
            // x1 stays -1 only when no selected pixel is found.
            x0 = y0 = int.MaxValue; x1 = y1 = -1;
            if (selection == null || mask == null) return false;
            for (int i = 0; i < selection.Length; i++) if (selection[i]) {
                int x = i % imageW, y = i / imageW;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            return x1 >= 0;
        }

        /// <summary>
        /// Moves the selection and its ink through source, which maps a target pixel centre back
        /// to where it comes from. The old ink is cleared and the moved ink drawn through
        /// ReplaceRegion.
        /// </summary>
        private void Transform(Func<float, float, PointF> source) {
            var clear = new bool[selection.Length];
            var ink = new bool[selection.Length];
            var moved = new bool[selection.Length];
            // Only ink inside the selection is cleared. Ink outside the selection is never
            // touched.
            for (int i = 0; i < selection.Length; i++) clear[i] = selection[i] && mask.Data[i];
            for (int y = 0; y < imageH; y++) for (int x = 0; x < imageW; x++) {
                var from = source(x + 0.5f, y + 0.5f);
                int sx = (int)Math.Floor(from.X), sy = (int)Math.Floor(from.Y);
                // Targets whose source is off the image or unselected receive nothing, so they end
                // up neither selected nor inked.
                if (sx < 0 || sy < 0 || sx >= imageW || sy >= imageH || !selection[sy * imageW + sx]) continue;
                moved[y * imageW + x] = true;
                // The source is read from clear, a snapshot of the old ink, so targets never see
                // pixels already moved.
                ink[y * imageW + x] = clear[sy * imageW + sx];
            }
            // The moved selection is set before ReplaceRegion, so handlers already see it.
            SetSelection(moved);
            if (ReplaceRegion != null) ReplaceRegion(clear, ink);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            StarTheme.PaintGrid(g, ClientRectangle);
            // With neither a mask nor colours there is nothing to place, and only the placeholder
            // text is drawn.
            if (mask == null && colors == null) {
                TextRenderer.DrawText(g, "Abra uma imagem ou arraste um arquivo para cá.", Font, ClientRectangle, StarTheme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            Fit();
            var state = g.Save();
            g.TranslateTransform(origin.X, origin.Y);
            g.ScaleTransform((float)scale, (float)scale);
            // Nearest-neighbour sampling with a half-pixel offset makes each image pixel a solid
            // square aligned to its index.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            if (colors != null) g.DrawImage(colors, 0, 0, imageW, imageH);
            else {
                g.FillRectangle(Brushes.White, 0, 0, imageW, imageH);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The traced loops are what the 3D model follows; even-odd keeps holes open.
                using (var path = new GraphicsPath(FillMode.Alternate)) {
                    foreach (var loop in outline.Where(l => l.Length > 2)) path.AddPolygon(loop.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray());
                    using (var ink = new SolidBrush(Color.FromArgb(28, 30, 36))) g.FillPath(ink, path);
                    // The width is divided by scale, so the outline stays about 1.2 screen pixels
                    // wide at any zoom.
                    using (var edge = new Pen(StarTheme.Accent, (float)(1.2 / scale))) g.DrawPath(edge, path);
                }
            }
            if (selectionView != null) g.DrawImage(selectionView, 0, 0, imageW, imageH);
            // The marquee is drawn after Restore, in screen coordinates, so its dashes don't scale
            // with the zoom.
            g.Restore(state);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (marking && marquee.Count > 1)
                using (var pen = new Pen(StarTheme.Accent, 1f) { DashStyle = DashStyle.Dash })
                    g.DrawLines(pen, marquee.Select(p => new PointF(origin.X + p.X * (float)scale, origin.Y + p.Y * (float)scale)).ToArray());
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // One wheel notch of 120 zooms by 1.2, and a notch the other way divides by 1.2.
            ZoomAt(Math.Pow(1.2, e.Delta / 120.0), e.Location);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();
            // The middle button pans with any tool.
            if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && mode == HandTool)) {
                panning = true; Capture = true; panStart = e.Location; panOrigin = pan; return;
            }
            // Without a mask, which covers both the empty state and colour mode, no tool acts.
            if (e.Button != MouseButtons.Left || mask == null) return;
            var p = ToImage(e.Location);
            Capture = true;
            // The first dab lands on the press point itself.
            if (mode == BrushTool || mode == EraserTool) { stroking = true; lastDab = p; Dab(p); }
            else if (mode == LineTool) { marking = true; markStart = p; marquee.Clear(); marquee.Add(p); marquee.Add(p); }
            else if ((mode == RectTool || mode == LassoTool) && Selected(p)) { moving = true; moveStart = p; }
            else if (mode == RectTool || mode == LassoTool) { marking = true; markStart = p; marquee.Clear(); marquee.Add(p); }
            else if (mode == WandTool) { Capture = false; Wand(p); }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (panning) { pan = new PointF(panOrigin.X + e.X - panStart.X, panOrigin.Y + e.Y - panStart.Y); Invalidate(); return; }
            var p = ToImage(e.Location);
            if (stroking) {
                // Dabs are spaced at most the brush radius apart along the drag.
                float dx = p.X - lastDab.X, dy = p.Y - lastDab.Y, length = (float)Math.Sqrt(dx * dx + dy * dy), spacing = Math.Max(1, BrushRadius);
                // For example, radius 4 and a 10 px drag place dabs at 4 and 8. lastDab moves to 8
                // and the remaining 2 px carry into the next move.
                int count = (int)(length / spacing);
                for (int i = 1; i <= count; i++) Dab(new PointF(lastDab.X + dx * i * spacing / length, lastDab.Y + dy * i * spacing / length));
                if (count > 0) lastDab = new PointF(lastDab.X + dx * count * spacing / length, lastDab.Y + dy * count * spacing / length);
            }
            else if (marking && mode == RectTool) { marquee.Clear(); marquee.AddRange(new[] { markStart, new PointF(p.X, markStart.Y), p, new PointF(markStart.X, p.Y), markStart }); }
            else if (marking && mode == LineTool) marquee[1] = p;
            else if (marking) {
                // Lasso points closer than half a pixel add nothing.
                var end = marquee[marquee.Count - 1];
                if (Math.Abs(p.X - end.X) + Math.Abs(p.Y - end.Y) >= 0.5f) marquee.Add(p);
            }
            else if (moving && StrokeSliding != null) StrokeSliding(this, EventArgs.Empty);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (panning) { panning = false; Capture = false; return; }
            var p = ToImage(e.Location);
            if (stroking) { stroking = false; Capture = false; Finish(); return; }
            if (moving) {
                moving = false; Capture = false;
                // The offset is rounded to whole pixels, so a drag under half a pixel moves
                // nothing.
                int dx = (int)Math.Round(p.X - moveStart.X), dy = (int)Math.Round(p.Y - moveStart.Y);
                // As an inverse mapping, each target reads from the pixel dx, dy behind it.
                if (dx != 0 || dy != 0) Transform((x, y) => new PointF(x - dx, y - dy));
                return;
            }
            if (!marking) return;
            marking = false; Capture = false;
            if (mode == LineTool) {
                float dx = p.X - markStart.X, dy = p.Y - markStart.Y, length = (float)Math.Sqrt(dx * dx + dy * dy), spacing = Math.Max(1, BrushRadius);
                // count + 1 dabs cover both ends. Max(1, count) avoids dividing by zero on a click
                // with no drag. For example, length 10 and radius 4 give count 3, with dabs about
                // 3.33 apart.
                int count = (int)Math.Ceiling(length / spacing);
                for (int i = 0; i <= count; i++) Dab(new PointF(markStart.X + dx * i / Math.Max(1, count), markStart.Y + dy * i / Math.Max(1, count)));
                marquee.Clear(); Finish(); return;
            }
            // The release point closes the lasso, and Select joins the last point back to the
            // first.
            if (mode == LassoTool) marquee.Add(p);
            var polygon = mode == RectTool ? new[] { markStart, new PointF(p.X, markStart.Y), p, new PointF(markStart.X, p.Y) } : marquee.ToArray();
            marquee.Clear();
            Select(polygon);
        }

        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // Only the loss of capture needs handling.
            if (Capture) return;
            // Losing capture mid-drag cancels what was under way; a stroke already painted still
            // ends as one step.
            panning = moving = false;
            if (marking) { marking = false; marquee.Clear(); Invalidate(); }
            if (stroking) { stroking = false; Finish(); }
        }

        private void Dab(PointF p) {
            // Math.Floor sends -0.5 to -1 rather than 0, so points left of or above the image
            // never hit column or row 0.
            if (PaintMask != null) PaintMask((int)Math.Floor(p.X), (int)Math.Floor(p.Y), mode != EraserTool);
        }

        private void Finish() { if (StrokeFinished != null) StrokeFinished(this, EventArgs.Empty); }

        private bool Selected(PointF p) {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            // The bounds are checked before indexing, since the press can fall outside the image.
            return selection != null && x >= 0 && y >= 0 && x < imageW && y < imageH && selection[y * imageW + x];
        }

        /// <summary>
        /// Selects the pixels whose centres fall inside the polygon, by crossing count. A polygon
        /// with no area clears the selection.
        /// </summary>
        private void Select(PointF[] polygon) {
            bool[] next = null;
            if (polygon.Length >= 3) {
                next = new bool[imageW * imageH];
                for (int y = 0; y < imageH; y++) {
                    float cy = y + 0.5f;
                    for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++) {
                        PointF a = polygon[i], b = polygon[j];
                        if ((a.Y > cy) == (b.Y > cy)) continue;
                        // Every pixel centre right of the crossing flips in or out.
                        float cross = a.X + (cy - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                        // This is the first pixel whose centre x + 0.5 is at or right of the
                        // crossing. For example, a crossing at 3.2 gives ceil(2.7) = 3, whose
                        // centre is 3.5.
                        for (int x = Math.Max(0, (int)Math.Ceiling(cross - 0.5f)); x < imageW; x++) next[y * imageW + x] = !next[y * imageW + x];
                    }
                }
            }
            SetSelection(next);
            // Raised even when the new selection is empty and becomes null.
            if (SelectionEdited != null) SelectionEdited(this, EventArgs.Empty);
        }

        /// <summary>
        /// Selects the connected ink under the click; a click on the paper clears the selection.
        /// </summary>
        private void Wand(PointF p) {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            bool[] next = null;
            if (mask.At(x, y)) {
                // This picks the connected piece that holds the clicked pixel's index.
                var piece = mask.Components().First(c => c.Contains(y * imageW + x));
                next = new bool[imageW * imageH];
                foreach (int i in piece) next[i] = true;
            }
            SetSelection(next);
            if (SelectionEdited != null) SelectionEdited(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing) {
            // Both bitmaps are owned by this control.
            if (disposing) { if (colors != null) colors.Dispose(); if (selectionView != null) selectionView.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
