/*
 * Renders each mask as a bitmap in a near-square grid of tiles and reports the zero-based index of
 * a left-clicked tile through Selected. Painting and hit testing both derive tiles from the grid
 * size set in ShowTiles and the current client size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BraveLix {
  // One tile per subject stamp. No editing happens in this control; it only paints
  // and selects.
  internal sealed class StampMosaic : Control {
    public event Action<int> Selected;
    private readonly List<Bitmap> previews = new List<Bitmap>();
    private int columns = 1, rows = 1;
    public StampMosaic() { DoubleBuffered = true; Dock = DockStyle.Fill; BackColor = StarTheme.Viewport; }
    public void ShowTiles(IEnumerable<Mask> masks) {
      foreach (var preview in previews) preview.Dispose(); previews.Clear();
      foreach (var mask in masks) {
        var bitmap = new Bitmap(mask.W, mask.H);
        for (int y=0;y<mask.H;y++)for(int x=0;x<mask.W;x++)bitmap.SetPixel(x,y,mask.At(x,y)?Color.FromArgb(22,31,45):Color.White);
        previews.Add(bitmap);
      }
      // Three masks give 2 columns and 2 rows; with no masks both stay at 1.
      columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(previews.Count)));
      rows = Math.Max(1, (previews.Count + columns - 1) / columns);
      Invalidate();
    }
    private Rectangle Tile(int index) {
      // A 400 by 300 client with a 2 by 2 grid puts index 2 at (5,155), 190 by 140.
      int tileW=ClientSize.Width/columns,tileH=ClientSize.Height/rows;
      return new Rectangle(index%columns*tileW+5,index/columns*tileH+5,Math.Max(1,tileW-10),Math.Max(1,tileH-10));
    }
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      for(int i=0;i<previews.Count;i++) {
        var tile=Tile(i);e.Graphics.FillRectangle(Brushes.White,tile);
        // The bottom 18 pixels hold the label, so the image keeps its aspect ratio inside the
        // rest.
        var bitmap=previews[i];double scale=Math.Min((double)tile.Width/bitmap.Width,(double)Math.Max(1,tile.Height-18)/bitmap.Height);
        int w=Math.Max(1,(int)(bitmap.Width*scale)),h=Math.Max(1,(int)(bitmap.Height*scale));
        e.Graphics.DrawImage(bitmap,tile.X+(tile.Width-w)/2,tile.Y+(tile.Height-18-h)/2,w,h);
        TextRenderer.DrawText(e.Graphics,(i+1).ToString("00"),Font,new Rectangle(tile.X,tile.Bottom-17,tile.Width,17),Color.FromArgb(32,39,54),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
      }
    }
    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      if (e.Button!=MouseButtons.Left||Selected==null)return;
      // Clicks in the gaps between tiles select nothing.
      for (int i=0;i<previews.Count;i++)if(Tile(i).Contains(e.Location)){Selected(i);return;}
    }
    protected override void Dispose(bool disposing) {
      // Bitmaps replaced in ShowTiles were already disposed there.
      if (disposing) foreach (var b in previews) b.Dispose();
      base.Dispose(disposing);
    }
  }
}
