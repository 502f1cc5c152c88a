/*
 * A tabbed container control. A fixed header row holds a horizontal strip of tab buttons and a
 * collapse toggle, a one-pixel rule sits under it, and the body shows only the selected page
 * panel. Insert registers a page, creates its button and selects it if nothing is selected.
 * SelectPage swaps the page into the body, marks the matching button active, refits the height and
 * raises SelectionChanged. Collapsing and fitting both write RowHeight into the host RowStyle and
 * raise HeightChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BraveLix {
    // Uma única aba ocupa TODA a área do card; em vez de empilhar seções acima e
    // abaixo da área de visualização, cada grupo tem a sua aba. Uma faixa
    // horizontal no topo do card guarda as abas.
    internal sealed class WorkspaceTabs : UserControl {
        // Altura recolhida: a fileira de abas continua visível porque é ela que
        // compõe o card, mas as seções somem.
        public const float CollapsedHeight = 46f;

        private static readonly Color Background = StarTheme.Surface;
        private readonly FlowLayoutPanel strip = new FlowLayoutPanel {
            Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false,
            Padding = Padding.Empty, BackColor = Background
        };
        // Faixa de altura fixa; o botão à direita recolhe as seções com um clique.
        private readonly Panel header = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Background };
        private readonly StarButton toggle = new StarButton(false) {
            Quiet = true, Dock = DockStyle.Right, AutoSize = false, Width = 104,
            Margin = Padding.Empty
        };
        private readonly Panel rule = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = StarTheme.Border };
        private readonly Panel body = new Panel {
            Dock = DockStyle.Fill, Padding = new Padding(2, 10, 2, 4), BackColor = Background};
        private readonly List<Panel> pages = new List<Panel>();
        private readonly Dictionary<Panel, TabButton> buttons = new Dictionary<Panel, TabButton>();
        private readonly ToolTip tip = new ToolTip();
        private Panel selected;
        private bool collapsed;

        public float ExpandedHeight = 223f;

        public WorkspaceTabs() {
            Dock = DockStyle.Fill;
            BackColor = Background;
            Margin = new Padding(0, 4, 0, 4);

            toggle.Font = StarTheme.Small;
            toggle.ForeColor = StarTheme.Muted;
            // O símbolo mostra o que o próximo clique faz, não o estado atual.
            toggle.Click += delegate { Collapsed = !collapsed; };

            // Docking is laid out from the last-added control backwards, so the toggle claims the
            // right edge before the strip fills the rest.
            header.Controls.Add(strip);
            header.Controls.Add(toggle);
            // Same ordering rule: header docks to the top first, the rule goes under it, and the
            // body fills what remains.
            Controls.Add(body);
            Controls.Add(rule);
            Controls.Add(header);
            UpdateToggle();
        }

        // Esconde as seções; a faixa de abas continua visível.
        public bool Collapsed {
            get { return collapsed; }
            set {
                if (collapsed == value) { return; }
                collapsed = value;
                body.Visible = !value;
                UpdateToggle();
                // A host row at height zero is left alone, so a row hidden elsewhere is not
                // reopened by toggling.
                if (HostRow != null && HostRow.Height > 0) {
                    HostRow.Height = RowHeight;
                }
                if (HeightChanged != null) { HeightChanged(this, EventArgs.Empty); }
            }
        }

        public event EventHandler HeightChanged;

        public System.Windows.Forms.RowStyle HostRow;
        public bool FitContent;

        // A aba abre no tamanho exato das suas seções, sem vazio abaixo.
        private void FitToPage() {
            // Only runs when FitContent is set and a page is shown; otherwise ExpandedHeight keeps
            // its preset value.
            if (!FitContent || selected == null) { return; }
            float content = 0;
            foreach (Control child in selected.Controls) {
                TableLayoutPanel grid = child as TableLayoutPanel;
                if (grid == null) { continue; }
                foreach (RowStyle row in grid.RowStyles) {
                    // Non-absolute rows count as 51. Example: rows of 40, 30 and one percent row
                    // give 121, and the height becomes 36+1+14+121+8+8 = 188.
                    content += row.SizeType == SizeType.Absolute ? row.Height : 51;
                }
            }
            // A page with no TableLayoutPanel, or only zero-height rows, keeps the previous
            // height.
            if (content <= 0) { return; }
            float height = Math.Max(150f,
                header.Height + rule.Height + body.Padding.Vertical + content + Margin.Vertical + 8);
            // Differences under half a pixel are ignored, so reselecting pages of the same size
            // raises no HeightChanged.
            if (Math.Abs(height - ExpandedHeight) < 0.5f) { return; }
            ExpandedHeight = height;
            if (HostRow != null && HostRow.Height > 0) {
                HostRow.Height = RowHeight;
            }
            if (HeightChanged != null) { HeightChanged(this, EventArgs.Empty); }
        }

        /// <summary>
        /// The value the host row should use for the current collapse state.
        /// </summary>
        public float RowHeight { get { return collapsed ? CollapsedHeight : ExpandedHeight; } }

        private void UpdateToggle() {
            toggle.Text = collapsed ? "Ajustes  ▴" : "Recolher  ▾";
            tip.SetToolTip(toggle, collapsed
                ? "Mostrar os campos de ajuste"
                : "Esconder os campos de ajuste para ampliar a área de visualização");
        }

        public event EventHandler SelectionChanged;

        // Aba atual.
        public Panel SelectedTab {
            get { return selected; }
            set { SelectPage(value); }
        }

        public bool Contains(Panel page) { return pages.Contains(page); }

        public void Add(params Panel[] sections) {
            foreach (Panel section in sections) { Insert(pages.Count, section); }
        }

        public void Insert(int index, Panel page) {
            if (Contains(page)) { return; }
            // An index past the end appends; the page list and strip order stay aligned.
            index = Math.Min(index, pages.Count);
            pages.Insert(index, page);

            // Cada seção ocupa todo o painel.
            page.Dock = DockStyle.Fill;
            page.BackColor = Background;
            foreach (Control child in page.Controls) { child.BackColor = Background; }

            TabButton button = new TabButton { Text = page.Text, BackColor = Background };
            // Clicking a tab also expands a collapsed control, so the chosen page is visible.
            button.Click += delegate { SelectPage(page); Collapsed = false; };
            buttons.Add(page, button);
            strip.Controls.Add(button);
            // Moves the new button to the same position as its page in the list.
            strip.Controls.SetChildIndex(button, index);

            // The first page added becomes the selected one automatically.
            if (selected == null) { SelectPage(page); }
        }

        public void Remove(Panel page) {
            if (!pages.Remove(page)) { return; }
            TabButton button = buttons[page];
            strip.Controls.Remove(button);
            button.Dispose();
            buttons.Remove(page);
            // Removing the shown page falls back to the first remaining page, or to an empty body
            // when none are left.
            if (selected == page) { SelectPage(pages.Count > 0 ? pages[0] : null); }
        }

        private void SelectPage(Panel page) {
            // Null is accepted and clears the body; a page that was never inserted is ignored.
            if (selected == page || (page != null && !Contains(page))) { return; }
            if (selected != null) { body.Controls.Remove(selected); }
            selected = page;
            if (page != null) { body.Controls.Add(page); }
            // Every button is repainted so only the selected page's tab shows as active.
            foreach (KeyValuePair<Panel, TabButton> item in buttons) {
                item.Value.Active = item.Key == page;
                item.Value.Invalidate();
            }
            FitToPage();
            if (SelectionChanged != null) { SelectionChanged(this, EventArgs.Empty); }
        }
    }
}
