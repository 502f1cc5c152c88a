/*
 * Keeps a newest-first list of release notes and shows them in a themed modal dialog, either in
 * full on request or, at startup, only for versions newer than the one last recorded on disk.
 * ShowIfUpdated reads a small text file in the given folder and overwrites it with the running
 * version. It then filters Entries against Updater.Current before opening ReleaseDialog.
 * ReleaseDialog stacks a painted header, a scrolling panel and a footer button around a
 * TimelineView. TimelineView computes its height from measured text in FitWidth and paints the
 * same layout in OnPaint, so both must advance y by the same amounts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BraveLix
{
    /// <summary>"O que mudou" em cada versão. Mostrado automaticamente depois de uma atualização e,
    /// por completo, no botão do rodapé.</summary>
    internal static class ReleaseHistory
    {
        /// <summary>
        /// Notes for one release, held in plain public fields and only read after construction.
        /// </summary>
        public sealed class Entry
        {
            /// <summary>
            /// Must parse as System.Version, because ShowIfUpdated runs new Version on every entry
            /// and that constructor throws on malformed text. It is also compared as a plain string
            /// with Updater.CurrentText to mark the installed entry.
            /// </summary>
            public string Version;
            /// <summary>
            /// Shown after the version in the timeline label; a value starting with "Versões"
            /// switches the label prefix to "Até a versão", as for the last entry here.
            /// </summary>
            public string Date;
            public string Title;
            /// <summary>
            /// Each string is drawn as its own bulleted, word-wrapped paragraph.
            /// </summary>
            public string[] Notes;
        }

        /// <summary>
        /// Kept newest first: the timeline draws top to bottom in array order, ShowIfUpdated keeps
        /// this order when filtering, and the painted axis ends at the last element.
        /// </summary>
        public static readonly Entry[] Entries =
        {
            new Entry
            {
                Version = "1.31.1",
                Date = "21/11/2026",
                Title = "Forma com o desenho interno e nome base lembrado",
                Notes = new[]
                {
                    "Forma de objetos: projetos antigos estavam com “Detalhes do desenho no fundo” em 0 mm, então os traços internos (como o círculo no meio da flor) não saíam, só o furo do pavio. Agora abrem com 2 mm e o desenho sai em relevo no fundo. Se quiser o fundo liso, coloque 0 de novo: a escolha passa a ser respeitada.",
                    "Conversor: o nome base fica lembrado para os próximos projetos, e apagar o campo num projeto não esquece mais o último nome digitado.",
                    "Conversor: com o nome base vazio, as fotos são salvas com o nome do próprio arquivo + número, sem bloquear.",
                }
            },
            new Entry
            {
                Version = "1.31.0",
                Date = "21/11/2026",
                Title = "Remover com laço e reconstrução da área",
                Notes = new[]
                {
                    "Nova ferramenta Laço (padrão): contorne à mão livre o que quer remover e tudo o que ficar dentro é apagado. Pincel e retângulo continuam disponíveis.",
                    "A área apagada agora é reconstruída com a textura da própria foto (folhas, desfoque, céu, tecido), em vez de virar um borrão liso.",
                    "As emendas entre os pedaços reconstruídos são acertadas para não aparecerem degraus de brilho.",
                    "A reconstrução roda em segundo plano: a janela não trava e o rodapé mostra quanto tempo levou.",
                }
            },
            new Entry
            {
                Version = "1.30.0",
                Date = "21/11/2026",
                Title = "Conversor: remover marca d'água e adicionar textos",
                Notes = new[]
                {
                    "Nova barra acima da prévia: Ajustar, Remover área / marca d'água e Texto.",
                    "Remover área: pinte com o pincel (ou marque com o retângulo) o que deseja apagar e clique em “Remover selecionado”; o BraveLix preenche com as cores ao redor. Funciona melhor em fundos lisos e degradês; em texturas complexas a área pode ficar levemente borrada.",
                    "A foto original nunca é alterada: a edição vira uma cópia. Há Desfazer e “Voltar ao original”.",
                    "Texto: adicione quantos quiser, arraste na prévia para posicionar e escolha o texto, a fonte, o tamanho, a cor, negrito e contorno.",
                    "“Usar em todas as imagens” copia os textos para as outras fotos da lista, para converter todas de uma vez.",
                    "Edições e textos ficam salvos no projeto."
                }
            },
            new Entry
            {
                Version = "1.29.1",
                Date = "21/11/2026",
                Title = "Carimbo: junção do cabo com a base sem fio solto",
                Notes = new[]
                {
                    "Corrigido o fio que se soltava na impressão onde o cabo encontra a base: a borda de baixo da base era arredondada e começava na horizontal, deixando a primeira volta no ar.",
                    "Agora a borda de baixo da base é um chanfro de 45°, que se apoia sozinho; a borda de cima (lado do desenho) continua arredondada.",
                    "No cabo Padrão BraveLix de carimbos largos, o ombro também nunca passa de 45°.",
                    "Para aplicar em carimbos já salvos, abra o projeto, clique em Aplicar e fatie de novo."
                }
            },
            new Entry
            {
                Version = "1.29.0",
                Date = "21/11/2026",
                Title = "Limite de tamanho do arquivo",
                Notes = new[]
                {
                    "No grupo Tamanho do Conversor há o novo campo “Limite”: Ilimitado (padrão), 100 KB, 200 KB, 300 KB, 500 KB, 1 MB, 2 MB, 5 MB, 10 MB ou um valor personalizado em KB.",
                    "Acima do limite, o JPEG perde um pouco de qualidade; se não bastar, a imagem é reduzida mantendo a proporção, ficando o mais perto possível do limite.",
                    "A prévia mostra o tamanho final estimado e o que será ajustado; ao salvar, o aviso diz o que mudou.",
                    "O limite escolhido fica salvo automaticamente para as próximas vezes.",
                    "Salvamento de projetos mais resistente quando o arquivo está ocupado por um instante (antivírus ou indexação).",
                },
            },
            new Entry
            {
                Version = "1.28.3",
                Date = "21/11/2026",
                Title = "Nome base obrigatório",
                Notes = new[]
                {
                    "Em “Nome + número”, o nome base passa a ser obrigatório: ao salvar ou converter sem ele, o BraveLix avisa, rola até o campo e deixa o cursor nele para digitar.",
                    "Enquanto o nome base estiver vazio, o exemplo abaixo do campo mostra o aviso em vermelho.",
                },
            },
            new Entry
            {
                Version = "1.28.2",
                Date = "21/11/2026",
                Title = "Rolar sem mudar os ajustes",
                Notes = new[]
                {
                    "No Conversor de imagem, a rodinha do mouse sobre a coluna de ajustes só rola a tela: listas de opções e campos numéricos não mudam mais por acidente.",
                    "Para mudar uma opção, clique na lista para abri-la (com ela aberta, a rodinha navega pelas opções normalmente).",
                },
            },
            new Entry
            {
                Version = "1.28.1",
                Date = "21/11/2026",
                Title = "Nomes numerados com o nome do arquivo",
                Notes = new[]
                {
                    "O padrão dos nomes agora é “Nome + número”.",
                    "Com o nome base vazio, cada foto usa o nome do próprio arquivo + número (praia1.jpg, festa2.jpg…). Se a foto foi renomeada, usa o nome novo.",
                    "Para usar o mesmo nome em todas, basta digitar um nome base (por exemplo produto1, produto2…).",
                    "Renomear uma foto não troca mais o modo dos nomes.",
                },
            },
            new Entry
            {
                Version = "1.28.0",
                Date = "21/11/2026",
                Title = "Shopee, ajustes lembrados e restaurar padrão",
                Notes = new[]
                {
                    "Novos destinos da Shopee em “Uso da imagem”: foto do produto (1024 × 1024 e 800 × 800, 1:1), banner da loja (1200 × 600, 2:1) e logo da loja (300 × 300).",
                    "Os ajustes do conversor são salvos automaticamente e continuam valendo nos próximos projetos, mesmo depois de fechar o BraveLix.",
                    "Botão “Restaurar padrão” no topo dos ajustes volta toda a configuração para o padrão (as imagens da lista continuam).",
                },
            },
            new Entry
            {
                Version = "1.27.1",
                Date = "21/11/2026",
                Title = "Miniaturas na lista do conversor",
                Notes = new[]
                {
                    "A lista de imagens do Conversor mostra uma miniatura de cada foto, com xadrez onde há transparência.",
                    "O tamanho em pixels aparece para todas as imagens da lista, não só para a selecionada.",
                    "O nome escolhido em Renomear aparece logo abaixo dos dados da foto.",
                },
            },
            new Entry
            {
                Version = "1.27.0",
                Date = "21/11/2026",
                Title = "Conversor: destinos prontos, nomes e novidades",
                Notes = new[]
                {
                    "Conversor de imagem: novo campo “Uso da imagem” com destinos prontos — Instagram (post, Reels, Story, perfil), TikTok, Facebook, YouTube, WhatsApp, X, LinkedIn, Pinterest, site e impressão.",
                    "Ao escolher o destino, formato, tamanho, encaixe e dpi são preenchidos sozinhos e a proporção aparece (1:1, 4:5, 9:16, 16:9…). Em “Nenhum”, valem os ajustes manuais.",
                    "A proporção da largura × altura também aparece no grupo Tamanho.",
                    "Nomes dos arquivos: nome original, original + tamanho ou nome + número (img1.jpg, img2.jpg…), escolhendo o nome base e o número inicial.",
                    "Renomear cada foto da lista (botão Renomear ou dois cliques).",
                    "Depois de cada atualização, o BraveLix mostra o que mudou. O botão “Histórico de atualizações” no rodapé abre esta linha do tempo.",
                },
            },
            new Entry
            {
                Version = "1.26.0",
                Date = "21/11/2026",
                Title = "Novo tipo de projeto: Conversor de imagem",
                Notes = new[]
                {
                    "Abre PNG, JPEG, WebP, HEIC, BMP, GIF, TIFF, ICO e outros formatos que o Windows lê — vários arquivos de uma vez, arrastando ou colando.",
                    "Converte para PNG, JPEG (com qualidade), BMP, GIF, TIFF ou ICO (ícone com vários tamanhos) e define o dpi.",
                    "Redimensiona preenchendo o quadro (arraste a prévia para escolher o recorte, com zoom), ajustando com ou sem bordas, ou esticando.",
                    "Formas com cantos arredondados ou círculo, cor de fundo, girar e espelhar.",
                    "Salva uma imagem ou converte todas de uma vez para uma pasta, com prévia e tamanho estimado do arquivo.",
                },
            },
            new Entry
            {
                Version = "1.25.4",
                Date = "Versões anteriores",
                Title = "Base do BraveLix",
                Notes = new[]
                {
                    "Carimbo individual e mosaico de até 30 imagens, com detecção de desenhos separados numa folha.",
                    "Cortador + ejetor, cortador modular para biscuit, letreiro com nome e forma de objetos (velas, chocolates, sabonetes e silicone).",
                    "Exportação STL, OBJ e 3MF e fatiamento pelo Bambu Studio.",
                    "Visual grafite profissional e atualização automática pelo atualizacoes.example.",
                },
            },
        };

        /// <summary>
        /// Path of the file that holds the last version whose notes were offered, stored in the
        /// same folder as the other saved data.
        /// </summary>
        static string SeenFile(string folder)
        {
            return Path.Combine(folder, "versao-vista.txt");
        }

        /// <summary>Abre o histórico completo (botão de versão do rodapé).</summary>
        public static void ShowTimeline(Form owner)
        {
            // The subtitle shows the running version; the timeline gets every entry, including any
            // newer than the installed one.
            using (ReleaseDialog d = new ReleaseDialog(Entries, "Histórico de atualizações", "Versão instalada: " + Updater.CurrentText))
            {
                // Modal and parented to owner, so it blocks the calling form until closed; using
                // disposes the form afterwards.
                d.ShowDialog(owner);
            }
        }

        /// <summary>Chamada ao iniciar: se esta é a primeira vez depois de uma atualização,
        /// mostra o que mudou. No primeiro uso do BraveLix não mostra nada.</summary>
        public static void ShowIfUpdated(Form owner, string folder)
        {
            string current = Updater.CurrentText;
            string seen = null;
            try
            {
                // A missing or unreadable file leaves seen null; these two error kinds are
                // swallowed so startup goes on. Trim drops a trailing newline or spaces in the
                // stored text.
                if (File.Exists(SeenFile(folder))) seen = File.ReadAllText(SeenFile(folder)).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            try
            {
                Directory.CreateDirectory(folder);
                // The running version is recorded before any decision, so a version's notes are
                // offered at most once even if a check below returns early. A failed write only
                // means the check repeats at the next start.
                File.WriteAllText(SeenFile(folder), current);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Plain string comparison against the text just written, e.g. "1.29.0" equal to
            // "1.29.0" returns here.
            if (seen == current) return;   // já viu esta versão
            Version previous = null;
            if (seen != null)
            {
                Version parsed;
                // Unparsable content leaves previous null, which falls through to showing only the
                // current version's entry.
                if (Version.TryParse(seen, out parsed)) previous = parsed;
            }
            else
            {
                // Instalações que existiam antes deste aviso: só conta como atualização se já
                // houver trabalho salvo. No primeiro uso não mostra nada.
                bool haveWork = File.Exists(Path.Combine(folder, "ultima-configuracao.json"))
                    || Directory.Exists(Path.Combine(folder, "projetos"));
                // With neither a saved configuration nor a projects folder this counts as a first
                // run and nothing is shown; the file written above makes later starts compare
                // against this version.
                if (!haveWork) return;
            }
            // Covers a downgrade or reinstalling an older build: if the recorded version is at
            // least the running one, nothing is new. For example, seen 1.31.0 with current 1.30.0
            // returns here.
            if (previous != null && previous >= Updater.Current) return;

            // Keeps entries not newer than the installed version. With a known previous version,
            // every entry after it is kept: previous 1.28.0 and current 1.29.0 give 1.29.0,
            // 1.28.3, 1.28.2 and 1.28.1, newest first. Without a usable previous version, only the
            // entry equal to the current one passes.
            Entry[] shown = Entries.Where(
                delegate(Entry e)
                {
                    Version v = new Version(e.Version);
                    if (v > Updater.Current) return false;       // versão ainda não instalada
                    return previous == null ? v == Updater.Current : v > previous;
                }).ToArray();
            // Nothing is shown when no entry matches, for instance when the running version has no
            // entry in Entries.
            if (shown.Length == 0) return;

            using (ReleaseDialog dialog = new ReleaseDialog(shown, "O BraveLix foi atualizado para a versão " + current, "Veja o que mudou:"))
            {
                dialog.ShowDialog(owner);
            }
        }
    }

    internal sealed class ReleaseDialog : Form
    {
        public ReleaseDialog(ReleaseHistory.Entry[] entries, string title, string subtitle)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = StarTheme.Background;
            ForeColor = StarTheme.Text;
            Font = StarTheme.Body;
            // A single entry needs less room, so an update notice for one version opens at 470 px
            // tall and the full history at 600 px; the user can still resize down to MinimumSize.
            ClientSize = new Size(640, entries.Length == 1 ? 470 : 600);
            MinimumSize = new Size(480, 360);
            // The icon comes from the executable; an ArgumentException during extraction is
            // ignored and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            Panel header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = StarTheme.Surface };
            // The header is painted directly: title at 14 pt bold, the subtitle in the muted color
            // below it, and a border line along the bottom to separate it from the list.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Font heading = new Font("Segoe UI", 14, FontStyle.Bold))
                {
                    TextRenderer.DrawText(e.Graphics, title, heading, new Point(22, 14), StarTheme.Text);
                }
                TextRenderer.DrawText(e.Graphics, subtitle, StarTheme.Body, new Point(24, 46), StarTheme.Muted);
                using (Pen bottom = new Pen(StarTheme.Border))
                {
                    // Height - 1 is the last pixel row inside the panel, so the line stays
                    // visible.
                    e.Graphics.DrawLine(bottom, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = StarTheme.Surface };
            StarButton close = new StarButton(true) { Text = "Entendi", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            footer.Controls.Add(close);
            // Keeps the button 18 px from the right edge and centered vertically each time the
            // footer is laid out, including after the dialog is resized.
            footer.Layout += delegate { close.Location = new Point(footer.Width - close.Width - 18, (footer.Height - close.Height) / 2); };
            // Enter and Escape both press the same button, whose DialogResult of OK closes the
            // modal dialog.
            AcceptButton = close;
            CancelButton = close;

            // AutoScroll shows a vertical scroll bar once the timeline's computed Height exceeds
            // the visible area.
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = StarTheme.Background };
            TimelineView timeline = new TimelineView(entries) { Location = new Point(0, 0) };
            scroll.Controls.Add(timeline);
            // TimelineView does not size itself; each resize of the panel passes the new client
            // width so text rewraps and the height is recomputed.
            scroll.Resize += delegate { timeline.FitWidth(scroll.ClientSize.Width); };

            // The Fill panel is added first so that, since WinForms docks in reverse order of
            // addition, the header and footer take their strips before the list fills what is
            // left.
            Controls.Add(scroll);
            Controls.Add(footer);
            Controls.Add(header);

            // Fits again once the dialog is on screen and the panel has its real client width;
            // focusing the button lets Enter dismiss right away.
            Shown += delegate { timeline.FitWidth(scroll.ClientSize.Width); close.Focus(); };
        }
    }

    /// <summary>Linha do tempo: as versões de cima para baixo, da mais nova para a mais antiga.</summary>
    internal sealed class TimelineView : Control
    {
        /// <summary>
        /// Left edge of each 15 px dot. The axis runs at DotLeft + 7, near the dot's center.
        /// </summary>
        const int DotLeft = 26;    // eixo do ponto da linha do tempo
        /// <summary>
        /// Text starts to the right of the dot column; TextWidth subtracts this and Pad from the
        /// control width.
        /// </summary>
        const int TextX = 62;    // início do texto
        /// <summary>
        /// Spacing used above the first entry, between entries, below the last one and as the right
        /// margin.
        /// </summary>
        const int Pad = 22;
        readonly ReleaseHistory.Entry[] entries;
        /// <summary>
        /// Shared by measuring and drawing so title heights agree.
        /// </summary>
        static readonly Font TitleFont = new Font("Segoe UI", 11.5f, FontStyle.Bold);

        public TimelineView(ReleaseHistory.Entry[] entries)
        {
            this.entries = entries;
            // Double-buffered user painting avoids flicker while scrolling, and ResizeRedraw
            // repaints the whole control when FitWidth changes its size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = StarTheme.Background;
            // Initial width only; FitWidth replaces it with the host's client width.
            Width = 600;
        }

        /// <summary>
        /// Width left for text, never below 200 px: at Width 600 it is 600 - 62 - 22 = 516, and at
        /// the minimum Width of 300 it is 216.
        /// </summary>
        int TextWidth { get { return Math.Max(200, Width - TextX - Pad); } }

        int NoteHeight(string note)
        {
            // Measured 16 px narrower than TextWidth because note text is indented 16 px past its
            // bullet; a height of 0 lets WordBreak return as many lines as needed.
            return TextRenderer.MeasureText(note, StarTheme.Body, new Size(TextWidth - 16, 0), TextFormatFlags.WordBreak).Height;
        }

        int EntryHeight(ReleaseHistory.Entry e)
        {
            // Mirrors OnPaint: 24 px for the version line, the wrapped title plus 8, each note
            // plus 6, then Pad after the entry. If OnPaint's spacing changes, this must change
            // too, or the scroll height will not match what is drawn.
            int height = 24 + TextRenderer.MeasureText(e.Title, TitleFont, new Size(TextWidth, 0), TextFormatFlags.WordBreak).Height + 8;
            foreach (string note in e.Notes) height += NoteHeight(note) + 6;
            return height + Pad;
        }

        public void FitWidth(int width)
        {
            // Width never drops below 300 so text keeps a usable wrap width in narrow hosts.
            Width = Math.Max(300, width);
            // Height is Pad above, the sum of entry heights, and Pad below, matching where OnPaint
            // starts y and the gap it leaves after the last entry.
            int total = Pad;
            foreach (ReleaseHistory.Entry e in entries) total += EntryHeight(e);
            Height = total + Pad;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears the whole control, since AllPaintingInWmPaint skips the separate background
            // erase.
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int y = Pad;
            using (Pen line = new Pen(StarTheme.Border, 2))
            {
                // The axis starts at y 32, beside the first dot, and ends 10 px below the top of
                // the last entry, near its dot's center; that top is Height - Pad - the last
                // entry's height. With a single entry the end is Pad + 10 = 32, and Math.Max keeps
                // the line at zero length instead of drawing it upward.
                g.DrawLine(line, DotLeft + 7, 32, DotLeft + 7, Math.Max(32, Height - Pad - EntryHeight(entries[entries.Length - 1]) + 10));
            }
            foreach (ReleaseHistory.Entry entry in entries)
            {
                // Compared as strings with the running version's text, so only an exact textual
                // match is highlighted.
                bool installed = entry.Version == Updater.CurrentText;
                // The 15 px dot sits 3 px below the entry's top so it lines up with the version
                // label.
                RectangleF dot = new RectangleF(DotLeft, y + 3, 15, 15);
                using (SolidBrush fill = new SolidBrush(installed ? StarTheme.Accent : StarTheme.Surface))
                {
                    g.FillEllipse(fill, dot);
                }
                // The installed entry gets an accent fill with a lighter accent ring; the others
                // get a surface-colored fill with a muted ring.
                using (Pen ring = new Pen(installed ? StarTheme.Blend(StarTheme.Accent, Color.White, 0.3) : StarTheme.Muted, 2))
                {
                    g.DrawEllipse(ring, dot);
                }
                // A normal entry reads "Versão 1.29.0  ·  " plus its date; the entry dated
                // "Versões anteriores" reads "Até a versão 1.25.4  ·  Versões anteriores"; the
                // running version also gets "  ·  instalada".
                string version = (entry.Date.StartsWith("Versões") ? "Até a versão " : "Versão ") + entry.Version
                    + "  ·  " + entry.Date + (installed ? "  ·  instalada" : "");
                TextRenderer.DrawText(g, version, StarTheme.Strong, new Point(TextX, y + 1), installed ? StarTheme.Accent : StarTheme.Muted);
                // Each step of y here matches a term in EntryHeight.
                y += 24;
                // Measured with the same font and width as EntryHeight so the drawing rectangle
                // fits the wrapped title exactly.
                Size titleSize = TextRenderer.MeasureText(entry.Title, TitleFont, new Size(TextWidth, 0), TextFormatFlags.WordBreak);
                TextRenderer.DrawText(g, entry.Title, TitleFont, new Rectangle(TextX, y, TextWidth, titleSize.Height), StarTheme.Text, TextFormatFlags.WordBreak);
                y += titleSize.Height + 8;
                foreach (string note in entry.Notes)
                {
                    int h = NoteHeight(note);
                    using (SolidBrush dotBrush = new SolidBrush(StarTheme.Accent))
                    {
                        // A 5 px bullet placed 7 px below the note's top, level with the middle of
                        // its first text line.
                        g.FillEllipse(dotBrush, TextX + 2, y + 7, 5, 5);
                    }
                    // Uses the height from NoteHeight so wrapped lines are not clipped.
                    TextRenderer.DrawText(g, note, StarTheme.Body, new Rectangle(TextX + 16, y, TextWidth - 16, h), StarTheme.Text, TextFormatFlags.WordBreak);
                    y += h + 6;
                }
                // Gap after the entry, the same Pad that EntryHeight adds.
                y += Pad;
            }
        }
    }
}
