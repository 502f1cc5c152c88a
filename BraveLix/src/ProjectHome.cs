/*
 * Builds the home screen, where the user starts a new project of one of the ProjectLibrary.Kinds
 * or reopens or deletes one listed in a grid of recent projects. The control raises Create with a
 * kind index from the cards, and OpenProject or DeleteProject with a project Id from the grid. It
 * opens and deletes nothing itself. A host fills the list through ShowProjects, which frees the
 * old thumbnails, adds one tagged row per document, switches between grid and empty label, and
 * calls FitPage. FitPage makes the scrolled page tall enough that every row shows, because the
 * grid has no scroll bars of its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace BraveLix
{
    internal sealed class ProjectHome : UserControl
    {
        private readonly DataGridView projects = new DataGridView();
        private readonly Label empty = new Label();
        /// <summary>
        /// Holds the index that Columns.Add returns for the button column. ProjectAction and
        /// PaintDelete compare against it to tell a delete from an open.
        /// </summary>
        private int deleteColumn;
        /// <summary>
        /// Holds the grid row under the mouse, or -1 when there is none. PaintDelete draws the
        /// trash icon only on this row and on selected rows.
        /// </summary>
        private int hoverRow = -1;
        /// <summary>
        /// The explicit add and remove accessors store subscribers in private delegates, so the
        /// control invokes those directly and checks them for null before each call.
        /// </summary>
        private Action<int> createHandlers;
        public event Action<int> Create { add { createHandlers += value; } remove { createHandlers -= value; } }
        private Action<string> openHandlers;
        public event Action<string> OpenProject { add { openHandlers += value; } remove { openHandlers -= value; } }
        private Action<string> deleteHandlers;
        public event Action<string> DeleteProject { add { deleteHandlers += value; } remove { deleteHandlers -= value; } }
        private readonly ScrollHost scroller;
        private TableLayoutPanel page;
        private static readonly Color Surface = StarTheme.Surface;
        private static readonly Color Ink = StarTheme.Text;
        private static readonly Color Muted = StarTheme.Muted;
        private static readonly Color Accent = StarTheme.Accent;

        public ProjectHome()
        {
            Dock = DockStyle.Fill;
            BackColor = StarTheme.Background;
            ForeColor = Ink;
            Font = StarTheme.Body;

            // Splits the control into a fixed 54-pixel top bar and a row below it that takes all
            // the remaining height for the scroller.
            TableLayoutPanel frame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = StarTheme.Background };
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(frame);

            BarPanel topBar = new BarPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(20, 13, 20, 1) };
            FlowLayoutPanel brand = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, BackColor = StarTheme.Surface };
            brand.Controls.Add(new LogoMark(28));
            brand.Controls.Add(new Label { Text = "BraveLix", AutoSize = true, ForeColor = Ink, Font = new Font("Segoe UI", 12.5F, FontStyle.Bold), Margin = new Padding(0, 2, 12, 0) });
            brand.Controls.Add(new Label { Text = "Da imagem ao modelo para impressão 3D", AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 6, 0, 0) });
            topBar.Controls.Add(brand, 0, 0);
            frame.Controls.Add(topBar, 0, 0);

            // Rolavel, porque os blocos do convite ficam grandes demais para caber em
            // janelas pequenas; as alturas absolutas e a linha aberta em baixo (onde a
            // lista pode crescer) mantem a conta constante.
            scroller = new ScrollHost { BackColor = StarTheme.Background };
            frame.Controls.Add(scroller, 0, 1);

            // The page is docked to the top, not filled, so its height can exceed the scroller and
            // scroll. The three absolute heights below must match the constants in FitPage, or the
            // list is clipped or leaves a gap.
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 4, Padding = new Padding(32, 20, 32, 20), BackColor = StarTheme.Background, Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            foreach (int height in new[] { 118, 206, 52 })
            {
                content.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            scroller.Controls.Add(content);
            page = content;
            // Re-fits on every scroller resize so the page is never shorter than the visible area.
            scroller.Resize += (s, e) => FitPage();

            content.Controls.Add(new HeroBanner { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) }, 0, 0);

            TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = ProjectLibrary.Kinds.Length, RowCount = 1, Margin = Padding.Empty };
            // Indexed by kind alongside ProjectLibrary.Kinds, so it needs at least as many entries
            // as there are kinds; descriptions[i] is read for each one.
            string[] descriptions = { "Matriz em relevo com base e cabo.", "Cortador e ejetor gerados como duas peças.", "Nome cursivo encaixado numa inicial, com enfeites e pintura.", "Ilustração colorida separada em cortadores para biscuit.", "Molde para velas, chocolates e sabonetes, ou forma de silicone.", "Converta formatos e redimensione imagens, preenchendo ou ajustando." };
            for (int i = 0; i < ProjectLibrary.Kinds.Length; i++)
            {
                // A per-iteration copy is needed because the lambda below captures a variable, and
                // a for loop's counter is shared across iterations. Without the copy, every card
                // would raise Create with the final value of i.
                int type = i;
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / ProjectLibrary.Kinds.Length));
                // Each card except the last gets a 12-pixel right gap, so the spacing sits only
                // between cards.
                KindCard c = new KindCard(i, ProjectLibrary.Kinds[i], descriptions[i]) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, i < ProjectLibrary.Kinds.Length - 1 ? 12 : 0, 8) };
                c.Click += (s, e) => { if (createHandlers != null) { createHandlers(type); } };
                cards.Controls.Add(c, i, 0);
            }
            content.Controls.Add(cards, 0, 1);

            Label l = Label("Projetos recentes", 14F, Ink, true);
            l.TextAlign = ContentAlignment.BottomLeft;
            l.Padding = new Padding(0, 0, 0, 10);
            content.Controls.Add(l, 0, 2);

            RoundedPanel listHost = new RoundedPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Radius = 8, Padding = new Padding(1, 1, 1, 8), BackColor = Surface };
            projects.Dock = DockStyle.Fill;
            projects.ReadOnly = true;
            projects.AllowUserToAddRows = false;
            projects.AllowUserToDeleteRows = false;
            projects.AllowUserToResizeRows = false;
            projects.RowHeadersVisible = false;
            projects.BorderStyle = BorderStyle.None;
            projects.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            projects.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // With the grid's own scroll bars off, FitPage grows the page to the full list height
            // and the outer scroller does all the scrolling.
            projects.ScrollBars = ScrollBars.None;
            projects.MultiSelect = false;
            projects.BackgroundColor = Surface;
            projects.GridColor = StarTheme.Border;
            projects.RowTemplate.Height = 64;
            projects.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            projects.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            projects.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            projects.ColumnHeadersHeight = 38;
            projects.EnableHeadersVisualStyles = false;
            projects.Font = StarTheme.Body;
            projects.ColumnHeadersDefaultCellStyle.BackColor = Surface;
            projects.ColumnHeadersDefaultCellStyle.SelectionBackColor = Surface;
            projects.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            projects.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            projects.ColumnHeadersDefaultCellStyle.Padding = new Padding(14, 0, 0, 0);
            projects.DefaultCellStyle.BackColor = Surface;
            projects.DefaultCellStyle.ForeColor = Ink;
            projects.DefaultCellStyle.SelectionBackColor = StarTheme.Selected;
            projects.DefaultCellStyle.SelectionForeColor = Ink;
            projects.DefaultCellStyle.Padding = new Padding(14, 0, 5, 0);
            DataGridViewImageColumn thumbnail = new DataGridViewImageColumn { Name = "miniatura", HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 96, ImageLayout = DataGridViewImageCellLayout.Zoom };
            thumbnail.DefaultCellStyle.Padding = new Padding(10, 6, 4, 6);
            // A null NullValue leaves the cell blank when it holds no image, instead of drawing
            // the image column's default placeholder.
            thumbnail.DefaultCellStyle.NullValue = null;
            projects.Columns.Add(thumbnail);
            // Columns are reached by position from here on (1 name, 2 kind, 3 date), so the add
            // order matters to CellFormatting and to the values passed to Rows.Add.
            projects.Columns.Add("nome", "PROJETO");
            projects.Columns[1].FillWeight = 150F;
            projects.Columns[1].DefaultCellStyle.Font = StarTheme.Strong;
            projects.Columns.Add("tipo", "TIPO");
            projects.Columns.Add("atualizado", "ÚLTIMA ALTERAÇÃO");
            projects.Columns[2].DefaultCellStyle.ForeColor = Muted;
            projects.Columns[3].DefaultCellStyle.ForeColor = Muted;
            projects.Columns[2].DefaultCellStyle.SelectionForeColor = Ink;
            projects.Columns[3].DefaultCellStyle.SelectionForeColor = Ink;
            // Colours the kind column with the kind's colour from the row's ProjectDocument tag,
            // both unselected and selected. Rows without such a tag keep the column's muted
            // default.
            projects.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != 2)
                {
                    return;
                }
                ProjectDocument row = projects.Rows[e.RowIndex].Tag as ProjectDocument;
                if (row != null)
                {
                    e.CellStyle.ForeColor = StarTheme.KindColor(row.Kind);
                    e.CellStyle.SelectionForeColor = StarTheme.KindColor(row.Kind);
                }
            };
            // Four columns already exist, so this index is 4. The button text is never shown,
            // because PaintDelete takes over the painting of this column.
            deleteColumn = projects.Columns.Add(new DataGridViewButtonColumn { Name = "excluir", HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 56, Text = "Excluir projeto", UseColumnTextForButtonValue = true });
            projects.CellPainting += PaintDelete;
            // A click on any data cell acts on that row. The header row (-1) is ignored, and the
            // column decides between open and delete.
            projects.CellClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) { ProjectAction(projects.Rows[e.RowIndex].Tag as ProjectDocument, e.ColumnIndex); } };
            // Invalidating the whole grid repaints the delete cells of both the row that was left
            // and the row that was entered, so the icon follows the mouse.
            projects.CellMouseEnter += (s, e) => { projects.Cursor = e.RowIndex >= 0 ? Cursors.Hand : Cursors.Default; hoverRow = e.RowIndex; projects.Invalidate(); };
            projects.CellMouseLeave += (s, e) => { projects.Cursor = Cursors.Default; hoverRow = -1; projects.Invalidate(); };
            // Enter opens the current row and Delete asks to delete it. Marking the key handled
            // stops the grid from also moving to the next row on Enter. When the current cell sits
            // in the delete column, Enter also goes to the delete confirmation, because that
            // cell's column is passed on.
            projects.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Delete)
                {
                    return;
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
                ProjectAction(Current, e.KeyCode == Keys.Delete ? deleteColumn : projects.CurrentCell == null ? 0 : projects.CurrentCell.ColumnIndex);
            };
            listHost.Controls.Add(projects);
            empty.Dock = DockStyle.Fill;
            empty.BackColor = Surface;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            empty.ForeColor = Muted;
            empty.Text = "Nenhum projeto ainda. Escolha um tipo acima para começar.";
            // The empty label and the grid fill the same host. ShowProjects sets Visible and the
            // z-order to decide which one shows.
            listHost.Controls.Add(empty);
            content.Controls.Add(listHost, 0, 3);
        }

        private void FitPage()
        {
            if (page == null)
            {
                return;
            }
            // With padding 20 at top and bottom this is 40 + 118 + 206 + 52 = 416 pixels, which
            // must match the absolute row heights set in the constructor.
            int fixedRows = page.Padding.Vertical + 118 + 206 + 52;
            // For three projects: 38 header + 3 * 64 + 12 = 242, so the page wants 416 + 242 = 658
            // pixels. An empty list reserves 160 pixels for the message.
            int listHeight = projects.Rows.Count == 0 ? 160 : projects.ColumnHeadersHeight + (projects.Rows.Count * projects.RowTemplate.Height) + 12;
            // In a viewport 800 pixels tall, the page becomes 800 and the percent row stretches
            // the list host to fill the extra space. Past the viewport height, the scroller
            // scrolls.
            int wanted = Math.Max(scroller.ClientSize.Height, fixedRows + listHeight);
            if (page.Height != wanted)
            {
                page.Height = wanted;
            }
        }

        /// <summary>
        /// Returns a new image that the caller owns. ShowProjects disposes it when the rows are
        /// replaced.
        /// </summary>
        private static Image Thumbnail(ProjectDocument doc)
        {
            if (!string.IsNullOrEmpty(doc.Thumbnail))
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(doc.Thumbnail)))
                    using (Image image = Image.FromStream(stream))
                    {
                        // Image.FromStream needs its stream to stay open for the image's lifetime,
                        // so the image is copied into a standalone Bitmap before both the stream
                        // and the image are disposed.
                        return new Bitmap(image);
                    }
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            // Fallback for a missing thumbnail, bad Base64 (FormatException) or bytes that are not
            // an image (ArgumentException).
            Bitmap bitmap = new Bitmap(120, 80);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(StarTheme.Surface);
                Color kind = StarTheme.KindColor(doc.Kind);
                // Draws a 120x80 tile with rounded corners, tinted 12% from the card colour toward
                // the kind colour.
                using (System.Drawing.Drawing2D.GraphicsPath tile = StarTheme.Round(new RectangleF(1, 1, 117, 77), 8F))
                using (SolidBrush fill = new SolidBrush(StarTheme.Blend(StarTheme.Card, kind, 0.12)))
                {
                    g.FillPath(fill, tile);
                }
                using (ProjectGlyph badge = new ProjectGlyph(doc.Kind))
                using (Bitmap stamp = new Bitmap(40, 40))
                {
                    // The glyph's background uses the same tint so its square edges vanish into
                    // the tile. Drawn at (40, 20), the 40x40 stamp is centred: (120 - 40) / 2 and
                    // (80 - 40) / 2.
                    badge.BackColor = StarTheme.Blend(StarTheme.Card, kind, 0.12);
                    badge.DrawToBitmap(stamp, new Rectangle(0, 0, 40, 40));
                    g.DrawImage(stamp, 40, 20);
                }
            }
            return bitmap;
        }

        private static Label Label(string text, float size, Color color, bool bold)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = color, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
        }

        private static Button ActionButton(string title, bool primary)
        {
            return new StarButton(primary) { Text = title, Margin = new Padding(0, 0, 8, 0) };
        }

        /// <summary>
        /// Null when the grid has no current row or the row's tag is not a ProjectDocument.
        /// ProjectAction then does nothing.
        /// </summary>
        private ProjectDocument Current { get { return projects.CurrentRow == null ? null : projects.CurrentRow.Tag as ProjectDocument; } }

        /// <summary>
        /// Any column other than the delete column opens the project by Id. Deletion needs a
        /// subscriber and a Yes in the dialog. Button2 makes No the default, so pressing Enter in
        /// the dialog does not delete.
        /// </summary>
        private void ProjectAction(ProjectDocument row, int column)
        {
            if (row == null)
            {
                return;
            }
            if (column != deleteColumn)
            {
                if (openHandlers != null) { openHandlers(row.Id); }
                return;
            }
            if (deleteHandlers == null)
            {
                return;
            }
            if (MessageBox.Show(this, "Excluir o projeto “" + row.Title + "” da biblioteca?", "Excluir projeto", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                deleteHandlers(row.Id);
            }
        }

        /// <summary>
        /// Paints background, border and selection for delete cells but never their content, so the
        /// button itself never appears. Rows that are neither hovered nor selected stay blank, and
        /// the rest get a trash-can outline centred in the cell. Setting Handled stops the grid's
        /// default painting of the cell.
        /// </summary>
        private void PaintDelete(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != deleteColumn)
            {
                return;
            }
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            if (e.RowIndex != hoverRow && !projects.Rows[e.RowIndex].Selected)
            {
                e.Handled = true;
                return;
            }
            int x = e.CellBounds.Left + e.CellBounds.Width / 2;
            int y = e.CellBounds.Top + e.CellBounds.Height / 2;
            // The Graphics object is shared with the cells painted after this one, so the
            // anti-aliasing change is undone with Restore.
            System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(StarTheme.Danger, 1.5F) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            {
                // The drawing is a 16-pixel lid at y - 5, a handle rising 3 pixels above it, a
                // body from y - 3 to y + 8, and two slats inside.
                e.Graphics.DrawLine(pen, x - 8, y - 5, x + 8, y - 5);
                e.Graphics.DrawLines(pen, new[] { new Point(x - 3, y - 5), new Point(x - 2, y - 8), new Point(x + 2, y - 8), new Point(x + 3, y - 5) });
                e.Graphics.DrawLines(pen, new[] { new Point(x - 6, y - 3), new Point(x - 5, y + 8), new Point(x + 5, y + 8), new Point(x + 6, y - 3) });
                e.Graphics.DrawLine(pen, x - 2, y - 1, x - 2, y + 5);
                e.Graphics.DrawLine(pen, x + 2, y - 1, x + 2, y + 5);
            }
            e.Graphics.Restore(state);
            e.Handled = true;
        }

        public void ShowProjects(IEnumerable<ProjectDocument> documents)
        {
            // Each row holds a thumbnail that Thumbnail created, so the images are disposed before
            // Clear drops the rows.
            foreach (DataGridViewRow old in projects.Rows)
            {
                Image previous = old.Cells[0].Value as Image;
                if (previous != null) { previous.Dispose(); }
            }
            projects.Rows.Clear();
            foreach (ProjectDocument doc in documents)
            {
                DateTime stamp;
                // Parses invariantly with RoundtripKind, so a UTC marker or offset in the stored
                // text is honoured before converting to local time. Text that cannot be parsed
                // leaves the date cell empty.
                string when = DateTime.TryParse(doc.UpdatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out stamp) ? stamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : string.Empty;
                // doc.Kind indexes ProjectLibrary.Kinds, so it must be a valid kind index. The
                // values follow the column order 0 to 3, and the delete column keeps its button
                // text.
                int row = projects.Rows.Add(Thumbnail(doc), doc.Title, ProjectLibrary.Kinds[doc.Kind], when);
                projects.Rows[row].Tag = doc;
                projects.Rows[row].Cells[deleteColumn].ToolTipText = "Excluir " + doc.Title;
            }
            empty.Visible = projects.Rows.Count == 0;
            // The list height depends on the row count, so the page is re-fitted after every
            // reload. The visible control is then brought to the front.
            FitPage();
            if (empty.Visible) { empty.BringToFront(); } else { projects.BringToFront(); }
        }
    }

    /// <summary>
    /// Paints a banner with rounded corners: a three-stop gradient, a fixed star field and two
    /// lines of text. Double buffering and ResizeRedraw make it repaint in full, without flicker,
    /// when its size changes.
    /// </summary>
    internal sealed class HeroBanner : Control
    {
        public HeroBanner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour makes the area outside the rounded corners match
            // what surrounds the banner.
            g.Clear(Parent == null ? StarTheme.Background : Parent.BackColor);
            // Below 4 pixels the rounded path has no room, so only the clear is drawn.
            if (Width < 4 || Height < 4) { return; }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0, 0, Width - 1, Height - 1);
            using (System.Drawing.Drawing2D.GraphicsPath path = StarTheme.Round(box, 12F))
            using (System.Drawing.Drawing2D.LinearGradientBrush gradient = new System.Drawing.Drawing2D.LinearGradientBrush(box, Color.FromArgb(58, 46, 128), Color.FromArgb(24, 92, 150), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            {
                var blend = new System.Drawing.Drawing2D.ColorBlend();
                blend.Colors = new[] { Color.FromArgb(70, 44, 140), Color.FromArgb(118, 52, 128), Color.FromArgb(28, 96, 160) };
                blend.Positions = new[] { 0F, 0.5F, 1F };
                gradient.InterpolationColors = blend;
                g.FillPath(gradient, path);
                // The fixed seed yields the same 46 stars on every repaint, so they do not jump
                // around. Positions scale with Width and Height, so the field stretches on resize.
                // Radii run from 0.4 to 2.0 and alpha from 40 to 159.
                Random rnd = new Random(7);
                for (int i = 0; i < 46; i++)
                {
                    float x = (float)rnd.NextDouble() * Width;
                    float y = (float)rnd.NextDouble() * Height;
                    float r = (float)(rnd.NextDouble() * 1.6 + 0.4);
                    using (SolidBrush dot = new SolidBrush(Color.FromArgb(40 + rnd.Next(120), 255, 255, 255))) { g.FillEllipse(dot, x, y, r * 2, r * 2); }
                }
                // A faint white ellipse placed partly beyond the top-right edge acts as a soft
                // glow in that corner.
                using (SolidBrush glow = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) { g.FillEllipse(glow, Width - 260, -80, 360, 260); }
            }
            using (Font title = new Font("Segoe UI", 19F, FontStyle.Bold))
            {
                // TextRenderer draws at fixed pixel offsets, so the text does not move with the
                // banner's size. The 118-pixel row in ProjectHome leaves room for both lines.
                TextRenderer.DrawText(g, "O que vamos criar hoje?", title, new Point(26, 22), Color.White);
            }
            using (Font body = new Font("Segoe UI", 10F))
            {
                TextRenderer.DrawText(g, "Escolha um tipo de projeto abaixo ou continue um recente. Tudo é salvo automaticamente.", body, new Point(28, 62), Color.FromArgb(220, 226, 255));
            }
        }
    }
}
