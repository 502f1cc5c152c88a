/*
 * Drives a real Artwork hosted in a shown Form by calling its protected mouse handlers through
 * reflection, and records every event it raises as text in one list so each test can compare the
 * exact sequence. The selection operations report their results through ApplyRegion and
 * ReplaceRegion, whose bool arrays the handlers keep in fields. The expected arrays are built with
 * Pixels over the 100 × 100 mask, row-major at y * 100 + x. The helpers build on one another:
 * Mouse maps an image pixel to a client point, Drag presses, moves once and releases, and
 * SelectBlock draws a fresh rectangle around the ink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// A real Artwork in a Form, driven through its own mouse handlers. A 100 × 100 image in a
    /// 244 × 244 control is fitted at 2 px a pixel from (22, 22).
    /// </summary>
    public class ArtworkTests : IDisposable
    {
        private readonly Form form = new Form { ClientSize = new Size(244, 244) };
        private readonly Artwork artwork = new Artwork { Dock = DockStyle.None, Size = new Size(244, 244) };
        private readonly Mask mask = new Mask(100, 100);
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Set only when the matching event fires, so they remain null in a test that raises none.
        /// </summary>
        private bool[] applied, cleared, inked;

        public ArtworkTests()
        {
            form.Controls.Add(artwork);
            form.Show();
            // An L of ink: a bar along the top of the block and a leg down its left side.
            for (int y = 20; y < 40; y++) for (int x = 20; x < 30; x++) mask.Data[y * 100 + x] = y < 24 || x < 23;
            artwork.RefreshMask(mask, 2.7);
            artwork.PaintMask += (x, y, on) => events.Add("dab " + x + "," + y + "," + on);
            artwork.StrokeFinished += delegate { events.Add("finished"); };
            artwork.ApplyRegion += (region, on) => { applied = region; events.Add("apply " + on); };
            artwork.ReplaceRegion += (clear, ink) => { cleared = clear; inked = ink; events.Add("replace"); };
            artwork.ZoomChanged += () => events.Add("zoom");
        }

        public void Dispose() { form.Dispose(); }

        private void Mouse(string handler, int x, int y)
        {
            // Image pixel (x, y) lands at 22 + 2x and 22 + 2y, so pixel (20, 40) becomes client
            // point (62, 102).
            var point = new Point(22 + x * 2, 22 + y * 2);
            // The handlers are protected on Control; invoking the base MethodInfo still reaches
            // Artwork's overrides, because reflection calls virtual methods virtually.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(artwork, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
        }

        private void Drag(int x0, int y0, int x1, int y1)
        {
            // There is only one move, so any in-between points along the path come from Artwork
            // itself, not from the test.
            Mouse("OnMouseDown", x0, y0); Mouse("OnMouseMove", x1, y1); Mouse("OnMouseUp", x1, y1);
        }

        private void SelectBlock()
        {
            artwork.BrushMode = Artwork.RectTool;
            // A click on the paper outside any selection drops the old one.
            Drag(0, 0, 0, 0);
            // Ends at (30, 40) yet selects columns 20–29 and rows 20–39, as the apply test shows,
            // so the end pixel is exclusive.
            Drag(20, 20, 30, 40);
        }

        private static bool[] Pixels(Func<int, int, bool> inside)
        {
            var result = new bool[100 * 100];
            for (int y = 0; y < 100; y++) for (int x = 0; x < 100; x++) result[y * 100 + x] = inside(x, y);
            return result;
        }

        /// <summary>
        /// The ink inside the block selection, which every transform is expected to clear.
        /// </summary>
        private bool[] SelectedInk { get { return Pixels((x, y) => mask.Data[y * 100 + x] && x >= 20 && x < 30 && y >= 20 && y < 40); } }

        [Fact]
        public void BrushDragDabsAlongThePathAndFinishesOnRelease()
        {
            artwork.BrushMode = Artwork.BrushTool;
            artwork.BrushRadius = 3;
            // With radius 3, the single move from x 10 to 40 yields eleven dabs 3 pixels apart,
            // both ends included, then one finished on release.
            Drag(10, 10, 40, 10);
            Assert.Equal(new[] { "dab 10,10,True", "dab 13,10,True", "dab 16,10,True", "dab 19,10,True", "dab 22,10,True", "dab 25,10,True", "dab 28,10,True", "dab 31,10,True", "dab 34,10,True", "dab 37,10,True", "dab 40,10,True", "finished" }, events);
        }

        [Fact]
        public void RectangleSelectionAppliesExactlyItsPixels()
        {
            SelectBlock();
            artwork.ApplySelection(true);
            Assert.Equal(Pixels((x, y) => x >= 20 && x < 30 && y >= 20 && y < 40), applied);
            // Apply raises only its own event; the rectangle drags before it raise none.
            Assert.Equal(new[] { "apply True" }, events);
        }

        [Fact]
        public void FlipRotateAndScaleMoveTheSelectedInk()
        {
            SelectBlock();
            artwork.FlipSelection(true);
            Assert.Equal(SelectedInk, cleared);
            // A horizontal flip mirrors within columns 20–29, so column x reads column 49 − x:
            // column 20 takes the ink of column 29.
            Assert.Equal(Pixels((x, y) => x >= 20 && x < 30 && y >= 20 && y < 40 && mask.Data[y * 100 + 49 - x]), inked);

            SelectBlock();
            artwork.RotateSelection(true);
            Assert.Equal(SelectedInk, cleared);
            // A quarter turn clockwise about (25, 30): the 10 × 20 block stands 20 wide and 10
            // tall, and its top bar becomes the right-hand column.
            Assert.Equal(Pixels((x, y) => x >= 15 && x < 35 && y >= 25 && y < 35 && mask.Data[(54 - x) * 100 + y - 5]), inked);
            // The selection follows the turn and becomes the 20 × 10 rectangle of the new ink; for
            // example, target (34, 25) reads source (20, 20), the block's top-left corner.
            Assert.Equal(Pixels((x, y) => x >= 15 && x < 35 && y >= 25 && y < 35), artwork.SelectionPixels);

            SelectBlock();
            // Halving shrinks the 10 × 20 block to 5 × 10 centred on (25, 30), in columns 22–26
            // and rows 25–34; target (22, 25) reads source (20, 21).
            artwork.ScaleSelection(0.5);
            Assert.Equal(SelectedInk, cleared);
            // Each target pixel takes the pixel at twice its distance from the centre (25, 30).
            Assert.Equal(Pixels((x, y) => x >= 22 && x < 27 && y >= 25 && y < 35 && mask.Data[(2 * y - 29) * 100 + 2 * x - 24]), inked);
        }

        [Fact]
        public void ZoomStaysWithinItsRange()
        {
            artwork.ZoomBy(100);
            // A factor far too large is clamped to 16, and one far too small is clamped to 1.
            Assert.Equal(16, artwork.Zoom);
            artwork.ZoomBy(0.001);
            Assert.Equal(1, artwork.Zoom);
            artwork.ZoomBy(1.2);
            artwork.ResetZoom();
            Assert.Equal(1, artwork.Zoom);
            // Each of the four calls raises zoom once, including the clamped ones and the reset.
            Assert.Equal(new[] { "zoom", "zoom", "zoom", "zoom" }, events);
        }

        [Fact]
        public void WithoutASelectionTheOperationsRaiseNothing()
        {
            artwork.ApplySelection(true);
            artwork.FlipSelection(false);
            artwork.RotateSelection(false);
            artwork.ScaleSelection(1.1);
            Assert.Empty(events);
            // With no selection, the operations return quietly rather than throw, and no selection
            // mask exists.
            Assert.Null(artwork.SelectionPixels);
        }
    }
}
