/*
 * Provides a scrolling panel and a drag divider for a Windows Forms layout. ScrollHost registers
 * itself as an application-wide message filter in its constructor and unregisters it on dispose.
 * The filter takes mouse-wheel messages aimed at any control inside the panel and turns them into
 * clamped pixel scrolls. Controls that need the wheel themselves are excluded. Scrolling, whether
 * from the wheel or from dragging the scrollbar, runs inside Frozen, so children repaint once per
 * move. SplitGrip tracks a left-button drag and reports the offset from the press point through
 * its Pressed, Dragged and Released events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace BraveLix
{
internal sealed class ScrollHost : Panel, IMessageFilter
{
    private const int WM_SETREDRAW = 11;
    private const int WM_VSCROLL = 277;
    private const int WM_MOUSEWHEEL = 522;
    private const int RDW_INVALIDATE = 1;
    private const int RDW_ALLCHILDREN = 128;
    private const int RDW_UPDATENOW = 256;
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr window, IntPtr rect, IntPtr region, int flags);
    /// <summary>
    /// Turns off drawing on the panel, runs the move, then turns drawing back on and repaints the
    /// panel and all its children at once. The finally block re-enables drawing even if the move
    /// throws. Without a handle, the move runs directly.
    /// </summary>
    private void Frozen(Action move)
    {
        if (!IsHandleCreated) { move(); return; }
        SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        try { move(); }
        finally { SendMessage(Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero); RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_UPDATENOW); }
    }
    protected override void WndProc(ref Message m)
    {
        // The message is copied because a ref parameter cannot be captured by an anonymous method.
        // The result is copied back afterwards.
        if (m.Msg == WM_VSCROLL && IsHandleCreated) { Message copy = m; Frozen(delegate { BaseWndProc(ref copy); }); m.Result = copy.Result; return; }
        base.WndProc(ref m);
    }
    private void BaseWndProc(ref Message message) { base.WndProc(ref message); }
    private readonly List<Control> wheelOwners = new List<Control>();
    public ScrollHost()
    {
        AutoScroll = true; Dock = DockStyle.Fill; Margin = Padding.Empty; Padding = Padding.Empty;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Application.AddMessageFilter(this);
    }
    public void KeepWheel(Control owner) { wheelOwners.Add(owner); }
    // Sequência estável da roda: move alinhado ao pixel e sem redesenhar os
    // filhos a cada passo (que cintilava e se perdia em muito scroll).
    public void ScrollBy(int pixels)
    {
        // Clamps the new offset to the range from 0 to the content height minus the client height.
        // For example, with 1000 px of content, a 400 px client, the view at 550 and a step of 90,
        // the result is 600.
        int target = Math.Max(0, Math.Min(Math.Max(0, DisplayRectangle.Height - ClientSize.Height), -AutoScrollPosition.Y + pixels));
        if (target == -AutoScrollPosition.Y) return;
        // The AutoScrollPosition setter takes positive values while the getter returns negative
        // ones, hence the sign flips.
        Frozen(delegate { AutoScrollPosition = new Point(-AutoScrollPosition.X, target); });
    }
    public int ScrollY { get { return -AutoScrollPosition.Y; } }
    // Impede o movimento automático que acontece ao recuperar o foco ou com o
    // cursor sobre um controle fora da área visível, e a rolagem horizontal da roda.
    protected override Point ScrollToControl(Control activeControl) { return DisplayRectangle.Location; }
    /// <summary>
    /// Marks the wheel as handled so the default scrolling does not run; wheel scrolling is done in
    /// PreFilterMessage.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { if (e is HandledMouseEventArgs) ((HandledMouseEventArgs)e).Handled = true; }
    private bool Inside(Control c, Control area)
    {
        // Walks up the parent chain, so a control counts as inside itself and all its ancestors.
        for (; c != null; c = c.Parent) if (c == area) return true;
        return false;
    }
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WM_MOUSEWHEEL || !Visible || IsDisposed) return false;
        // Targets the control under the cursor rather than the focused one, so the panel scrolls
        // wherever the mouse is.
        Control under = Control.FromChildHandle(WindowFromPoint(Cursor.Position));
        if (under == null || !Inside(under, this)) return false;
        // Registered areas keep the wheel only while they are visible.
        foreach (Control o in wheelOwners) if (o.Visible && Inside(under, o)) return false;
        if (under is ListBox) return false;
        // The edit box of an up-down control is a child, so its parent is checked instead.
        Control owner = under.Parent is UpDownBase ? under.Parent : under;
        // Focused editors keep the wheel; unfocused ones let the panel scroll past them.
        if (owner.ContainsFocus && (owner is ComboBox || owner is TextBox || owner is UpDownBase || owner is StarSlider)) return false;
        // The signed high word of WParam is the wheel delta. One notch down (-120) gives
        // ScrollBy(90), moving 90 pixels.
        int d = unchecked((short)((long)m.WParam >> 16));
        // Returns true even without a visible scrollbar, so the message is still consumed.
        if (VerticalScroll.Visible) ScrollBy(-d * 90 / 120);
        return true;
    }
    protected override void Dispose(bool disposing)
    {
        // Removing the filter here matters because the application keeps a reference to the panel
        // until it is removed.
        if (disposing) Application.RemoveMessageFilter(this);
        base.Dispose(disposing);
    }
}
// Divisor arrastável entre as áreas fixas e a área com rolagem do painel.
// Vertical = true separa colunas (largura); false separa linhas (altura).
internal sealed class SplitGrip : Control
{
    private readonly bool vertical;
    public event Action Pressed; public event Action<int> Dragged; public event Action Released;
    public bool Vertical { get { return vertical; } }
    /// <summary>
    /// start is in screen coordinates, so the drag offset stays correct even if the grip moves
    /// during layout.
    /// </summary>
    private Point start; private bool down, hot;
    public SplitGrip(bool vertical)
    {
        this.vertical = vertical;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = vertical ? Cursors.VSplit : Cursors.HSplit;
        Margin = Padding.Empty; Dock = DockStyle.Fill;
        AccessibleName = vertical ? "Arraste para mudar a largura das áreas" : "Arraste para mudar a altura das áreas";
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Fills with the parent's colour so the grip blends in beside the areas it divides.
        using (SolidBrush back = new SolidBrush(Parent != null ? Parent.BackColor : StarTheme.Background)) e.Graphics.FillRectangle(back, ClientRectangle);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Color g = down ? StarTheme.Accent : (hot ? StarTheme.Blend(StarTheme.Border, Color.White, 0.35) : StarTheme.Border);
        // Pega discreta em cápsula; uma linha fina aparece com o cursor por cima ou durante o arraste.
        Rectangle pill = vertical ? new Rectangle(Width / 2 - 2, Height / 2 - 22, 4, 44) : new Rectangle(Width / 2 - 22, Height / 2 - 2, 44, 4);
        using (GraphicsPath pp = StarTheme.Round(pill, 2))
        using (SolidBrush pb = new SolidBrush(g)) e.Graphics.FillPath(pb, pp);
        if (down || hot)
        {
            Rectangle line = vertical ? new Rectangle(Width / 2, 0, 1, Height) : new Rectangle(0, Height / 2, Width, 1);
            using (SolidBrush lb = new SolidBrush(Color.FromArgb(down ? 140 : 70, StarTheme.Accent))) e.Graphics.FillRectangle(lb, line);
        }
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return;
        down = true; Capture = true; start = Cursor.Position; if (Pressed != null) Pressed(); Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!down || Dragged == null) return;
        Point c = Cursor.Position;
        // Reports the total offset since the press, not the change since the last move.
        Dragged(vertical ? c.X - start.X : c.Y - start.Y);
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Finish(); }
    /// <summary>
    /// Losing capture ends the drag even without a mouse-up.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) Finish(); }
    private void Finish()
    {
        // Both mouse-up and the capture change reach here, and setting Capture below triggers
        // another change. The down check makes Released fire once per drag.
        if (!down) return;
        down = false; Capture = false; Invalidate();
        if (Released != null) Released();
    }
}
}
