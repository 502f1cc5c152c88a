/*
 * Builds every control of the main window in one pass and wires them together. Settings controls
 * come first, then the drawing tool column, the editor and preview tab pages, the two columns
 * inside a scrollable body, and the header and footer. Pages are grouped per project kind, and the
 * showKind action swaps them in and out of one tab strip whenever the kind changes. The grips
 * share a set of layout fields (column share, view deltas, tab heights) that applyLayout pushes
 * into the tables. The start-up order matters: handlers are attached before the saved layout and
 * settings are loaded, and dependent controls are refreshed afterwards, before the home screen is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BraveLix
{
    sealed partial class Studio : Form
    {
        /// <summary>
        /// Builds the window: the home screen, and the workspace with its header, the 2D editor on
        /// the left, the 3D preview on the right and the footer. Each project kind shows its own
        /// editor pages. The last saved settings are restored before the start-up values are taken.
        /// </summary>
        public Studio(string latestPreset)
        {
            // The preset path is kept as given; only its folder is used below, and GetFullPath
            // first resolves a relative path against the current directory.
            this.latestPreset = latestPreset;
            // The project library folder and the converter's settings file both sit beside the
            // preset file, so moving the preset moves where projects are stored.
            string data = Path.GetDirectoryName(Path.GetFullPath(latestPreset));
            Text = "BraveLix"; BackColor = Canvas; ForeColor = Ink; Font = StarTheme.Body;
            // The window opens at 1440 by 920 in the middle of the screen and cannot be shrunk
            // below 1080 by 680.
            StartPosition = FormStartPosition.CenterScreen; Size = new Size(1440, 920); MinimumSize = new Size(1080, 680);

            // Say and UpdateApplyState write these two, so they come first.
            status = new Label { AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 7, 12, 0) };
            // This label is later placed at the end of the Apply row in the right column.
            applyState = new Label { AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 12, 8, 0) };
            // This label fills the last row of the right column, under the grip.
            partSizes = new Label { AutoSize = true, ForeColor = Muted, Font = StarTheme.Small, Margin = new Padding(0, 6, 0, 0) };
            // The update label and the update button join the footer together with the status
            // label.
            updateInfo = new Label { AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 7, 8, 0) };
            checkUpdates = new StarButton(false) { Text = "Verificar atualizações", Margin = new Padding(0, 2, 8, 2) };

            // An index of -1 means the empty history has no current entry yet.
            cuts = new List<CutSetting>(); history = new List<EditState>(); historyIndex = -1;
            stampTiles = new List<StampTile>(); modeButtons = new List<StarButton>(); signRandom = new Random();
            solids = new List<Solid>(); meshes = new List<Mesh>();
            // -1 sits below any valid list index, so neither stamp field points at a stamp at
            // start.
            stampFocus = stampEditor = -1; projectName = "bravelix";
            // leftShare is the left column's percent of the body width, so 48 leaves 52 for the
            // preview. These defaults hold until LoadLayout runs at the end of the constructor,
            // and applyLayout then copies whatever values are held into the tables.
            leftShare = 48; leftTabsHeight = 223; rightTabsHeight = PreviewTabsHeight;

            // The library gets the projetos folder beside the preset file.
            library = new ProjectLibrary(Path.Combine(data, "projetos"));
            home = new ProjectHome();
            artwork = new Artwork();
            // The lettering canvas and the stamp mosaic start hidden and share one view cell with
            // the artwork. Which of the three shows is decided later by kind and mode.
            letteringCanvas = new LetteringCanvas { Visible = false };
            stampMosaic = new StampMosaic { Visible = false };
            viewer = new Viewer { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // The converter starts hidden and later fills the same body cell as the scroller.
            converter = new ImageConverterPanel(Path.Combine(data, "conversor.json")) { Visible = false };
            signPalette = new ColorGrid();

            // Imagem e contorno.
            threshold = new TrackBar { Minimum = 0, Maximum = 255, Value = 128, TickFrequency = 32, AutoSize = false, Height = 28, Width = 150, BackColor = Panel };
            conversion = Pick("Foto", "Desenho", "Manual");
            // The default is chosen through a PhotoConversion constant, which must index into the
            // three names just given.
            conversion.SelectedIndex = PhotoConversion.Artwork;
            invert = Check("Inverter", false);
            // The fourth argument of Number, where given, matches the decimals of the default, as
            // with 2.7 and 1 here or 0.45 and 2 further down.
            sensitivity = Number(0, 100, 50); weight = Number(-20, 20, 0); smooth = Number(0, 10, 1); dust = Number(0, 2000, 5);
            closeGaps = Number(0, 20, 0); lineCurve = Number(0, 12, 2.7m, 1);
            // The seven names are in the same order as toolGlyphs in the tool column, because each
            // icon selects the item with its own index.
            brush = Pick("Pincel", "Borracha", "Linha", "Seleção retangular", "Laço", "Varinha", "Mão");
            brushSize = Number(1, 100, 4);
            splitSheet = Check("Separar folha de carimbos", false);
            // The caption box is wired to SignTextChanged below and saved under the texto key.
            caption = new TextBox { Width = 190, BorderStyle = BorderStyle.FixedSingle, BackColor = StarTheme.Input, ForeColor = Ink };
            // The caption's size and position are percentages, with Y starting at 35.
            textSize = Number(5, 100, 20); textX = Number(-50, 50, 0); textY = Number(-50, 50, 35);

            // Medidas comuns a carimbo, cortador e forma.
            width = Number(5, 300, 23, 1); baseHeight = Number(0.5m, 60, 4, 1); detail = Number(0.4m, 120, 5, 1); wall = Number(0.4m, 20, 1.4m, 1);
            // These five measures all feed the same Change handler below, together with the blade
            // fields.
            bladeCurve = Number(0, 20, 3, 1);

            // Carimbo e cabo.
            stampStyle = Pick("Relevo", "Contorno"); mirror = Check("Espelhar", true);
            // Top and bottom widths are percentages that start at 100, which leaves the shape
            // unchanged on either end.
            topWidth = Number(30, 200, 100); bottomWidth = Number(30, 200, 100); curve = Number(0, 40, 5); bevel = Number(0, 3, 0.45m, 2);
            reliefWeight = Number(-3, 5, 0, 1); offsetX = Number(-100, 100, 0, 1); offsetY = Number(-100, 100, 0, 1);
            designAuto = Check("Tamanho automático", true); designKeep = Check("Manter proporção", true);
            designWidthMm = Number(0, 300, 0, 1); designLengthMm = Number(0, 300, 0, 1);
            handleStyle = Pick("Ampulheta", "Cônico", "Ondulado", "Reto", "Cônico invertido", "Cintura", "Barril", "Cúpula", "Anel embaixo", "Anel em cima",
                "Saia larga", "Topo largo", "Estriado", "Losango", "Padrão BraveLix");
            // SelectedIndex is an index, so Solid.ReferenceHandle points into the fifteen names
            // above in this order; reordering them changes the default handle.
            handleStyle.SelectedIndex = Solid.ReferenceHandle;
            gripHeight = Number(3, 150, 21, 1); gripDiameter = Number(3, 150, 18, 1); handleJoin = Number(0, 100, 0); baseRound = Number(0, 5, 1, 1);
            footRim = Check("Borda no pegador", false);

            // Cortador e ejetor.
            tipWidth = Number(0.2m, 5, 0.55m, 2); tipHeight = Number(0, 30, 3, 1); lipWidth = Number(0, 10, 1, 1); lipHeight = Number(0, 30, 2, 1);
            ejectStyle = Pick("Só haste", "Pegador redondo", "Pegador moldado", "Pegador oval", "Haste cônica", "Sem haste");
            // Index 4 selects the fifth name, Haste cônica, as the starting ejector style.
            ejectStyle.SelectedIndex = 4;
            ejectBody = Number(0, 150, 30, 1); ejectStemHeight = Number(2, 100, 15, 1); ejectStemWidth = Number(2, 50, 10, 1);
            ejectGripWidth = Number(2, 100, 10, 1); ejectGripHeight = Number(0.5m, 40, 3, 1); ejectClearance = Number(0, 3, 0.40m, 2);
            ejectX = Number(-100, 100, 0, 1); ejectY = Number(-100, 100, 0, 1);
            ejectMarkStyle = Pick("Desenho preenchido", "Marcação das aberturas", "Desenho vazado");
            // The mark height and dome start at 2 and 0 mm and are also bound to
            // EjectorValueChanged below.
            ejectMarkHeight = Number(0, 10, 2, 1); ejectDome = Number(0, 20, 0, 1);

            // Forma.
            moldType = Pick("Forma rígida", "Caixa para silicone"); moldProfile = Pick("Reto", "Com ângulo de saída", "Abaulado");
            // The profile starts on the MoldOptions.Draft entry, so the three names must stay in
            // the order that constant expects.
            moldProfile.SelectedIndex = MoldOptions.Draft;
            moldDraft = Number(0, 25, 3, 1); moldDetail = Number(0, 20, 2, 1); moldWick = Check("Furo do pavio", true);
            moldWickDiameter = Number(0.5m, 20, 2, 1); moldWickX = Number(-100, 100, 0, 1); moldWickY = Number(-100, 100, 0, 1);
            moldGap = Number(1, 60, 8, 1); moldCover = Number(0.5m, 60, 5, 1);

            // Letreiro.
            signName = new TextBox { Width = 190, BorderStyle = BorderStyle.FixedSingle, BackColor = StarTheme.Input, ForeColor = Ink };
            // MaxLength stops the initial field at two characters.
            signInitial = new TextBox { Width = 48, MaxLength = 2, BorderStyle = BorderStyle.FixedSingle, BackColor = StarTheme.Input, ForeColor = Ink };
            // Both font pickers list names taken from their own font classes; the initial font
            // starts on the third entry.
            signFont = Pick(ConnectedScript.Styles); signInitialFont = Pick(LetteringArt.Fonts); signInitialFont.SelectedIndex = 2;
            // Height, base, rise and insertion start from the LetteringSettings defaults, so those
            // constants must lie inside the ranges given here.
            signHeight = Number(20, 400, LetteringSettings.DefaultHeight); signBase = Number(2, 100, LetteringSettings.DefaultBaseDepth, 1);
            signRise = Number(0.6m, 100, LetteringSettings.DefaultNameDepth, 1); signInsert = Number(0, 60, LetteringSettings.DefaultInsertion, 2);
            signLift = Number(0, 100, 0, 1); signGap = Number(0, 2, 0.25m, 2); signFloor = Number(0, 2, 0.12m, 2);
            signNameScale = Number(5, 200, 36); signInitialScale = Number(10, 400, 100); signInitialHeightScale = Number(10, 400, 100);
            signInitialWidth = Number(10, 400, 100); signNameWidth = Number(10, 400, 100); signNameHeightScale = Number(10, 400, 100);
            signX = Number(-300, 300, 0, 1); signY = Number(-300, 300, 0, 1);
            signInitialX = Number(-300, 300, 0, 1); signInitialY = Number(-300, 300, 0, 1); signInitialZ = Number(-100, 100, 0, 1);
            step2D = Number(0.1m, 20, 1, 1);
            nameMoveX = Number(-300, 300, 0, 1); nameMoveY = Number(-300, 300, 0, 1); nameMoveZ = Number(-60, 100, 0, 2);
            signObjectShape = Pick(SignObject.Shapes); signObjectSize = Number(2, 200, 22);
            // The decimal casts show that the SignObject defaults are not decimal values, while
            // Number takes decimals.
            signObjectInsert = Number(0, 20, (decimal)SignObject.DefaultInsertion, 1); signObjectThickness = Number(0.4m, 30, (decimal)SignObject.DefaultThickness, 1);
            // The paint depth default comes from SignPaint and must fall between 0.2 and 10.
            signPaintTool = Pick("Mover", "Pintar peça", "Retângulo", "Elipse", "Laço"); signPaintDepth = Number(0.2m, 10, (decimal)SignPaint.DefaultDepth, 1);
            // When checked, width and height scales in the 2D lettering move together;
            // Uniform2DChanged is called once at start-up to apply the first state.
            uniform2D = Check("Proporção travada", true);
            // Hidden stores: their writers only set Text.
            initialColorSetting = new TextBox { Text = DefaultInitialColor }; nameColorSetting = new TextBox { Text = DefaultNameColor };
            // A TextBox caps its text at 32767 characters by default, so MaxLength is raised here
            // to keep the serialized object and paint lists whole.
            signObjectsSetting = new TextBox { MaxLength = int.MaxValue }; signPaintSetting = new TextBox { MaxLength = int.MaxValue };

            // Prévia 3D.
            kind = Pick(ProjectLibrary.Kinds);
            // The parts list starts with a single all-parts entry.
            parts = Pick("Todas as peças"); parts.Width = 200;
            angle = Number(-360, 360, 0);
            live = Check("Atualizar ao vivo", false);
            // Each array holds three fields, X, Y and Z, at indexes 0 to 2. Move starts at 0 mm
            // and scale at 100 percent.
            poseShift = new[] { Number(-500, 500, 0, 1), Number(-500, 500, 0, 1), Number(-500, 500, 0, 1) };
            poseScale = new[] { Number(5, 1000, 100, 1), Number(5, 1000, 100, 1), Number(5, 1000, 100, 1) };
            uniform3D = Check("Escala uniforme", true);
            format = Pick("STL", "OBJ", "3MF");
            // The cut position is a percentage along the chosen axis, from 1 to 99, so a cut never
            // lands exactly on an end.
            axis = Pick("Ao longo de X", "Ao longo de Y"); cutPosition = Number(1, 99, 50);
            // PinSwitch is called by hand at start-up so the pin fields match this box from the
            // start.
            pin = Check("Pino de encaixe", true); pinDiameter = Number(1, 20, 4, 1); pinGap = Number(0, 2, 0.2m, 2);
            plate = Pick("Textured PEI Plate", "High Temp Plate"); abs = Pick("Generic ABS", "Bambu ABS");
            printSupports = Check("Suportes", false);
            // Editing the project title counts as a settings change, through the SettingChanged
            // handler below.
            projectTitle = new TextBox { Width = 220, BorderStyle = BorderStyle.FixedSingle, BackColor = StarTheme.Input, ForeColor = Ink, Margin = new Padding(8, 13, 8, 0) };

            // A WinForms Timer is created stopped, so none of these five ticks until other code
            // starts it. Each interval is in milliseconds.
            brushTimer = new Timer { Interval = 90 }; brushTimer.Tick += FireBrush;
            textTimer = new Timer { Interval = 400 }; textTimer.Tick += FireText;
            liveTimer = new Timer { Interval = 800 }; liveTimer.Tick += FireLive;
            historyTimer = new Timer { Interval = 600 }; historyTimer.Tick += StrokeFinished;
            // The autosave waits 1.5 seconds.
            projectSaveTimer = new Timer { Interval = 1500 }; projectSaveTimer.Tick += AutoSave;

            // --- Coluna de ferramentas ao lado do desenho ---------------------------------
            var toolColumn = new FlowLayoutPanel { Width = 68, Dock = DockStyle.Left, WrapContents = true, Padding = new Padding(2, 4, 0, 0), Margin = Padding.Empty, BackColor = Panel };
            var tools = new List<IconButton>();
            ToolGlyph[] toolGlyphs = { ToolGlyph.Brush, ToolGlyph.Eraser, ToolGlyph.Line, ToolGlyph.RectSelect, ToolGlyph.Lasso, ToolGlyph.Wand, ToolGlyph.Hand };
            var tip = new ToolTip();
            // Each call makes an icon, gives it a tooltip and appends it to the column, so the
            // order of the calls is the order on screen.
            Func<ToolGlyph, string, Action, IconButton> icon = (glyph, hint, action) =>
            {
                var button = new IconButton(glyph);
                button.Click += delegate { action(); };
                tip.SetToolTip(button, hint);
                toolColumn.Controls.Add(button);
                return button;
            };
            // mode copies i so that every lambda keeps its own index; capturing i itself would
            // leave each one with the loop's final value. The tooltip text is the brush name at
            // the same index.
            for (int i = 0; i < toolGlyphs.Length; i++) { int mode = i; tools.Add(icon(toolGlyphs[i], (string)brush.Items[i], () => brush.SelectedIndex = mode)); }
            // Clicking an icon sets brush.SelectedIndex, which fires this handler, so the
            // highlighted icon always follows the picker, whether it was changed by an icon or by
            // the combo box.
            brush.SelectedIndexChanged += delegate { for (int i = 0; i < tools.Count; i++) tools[i].Active = i == brush.SelectedIndex; };
            // No index change has fired yet, so the first tool is highlighted by hand to match the
            // picker's starting choice.
            tools[0].Active = true;
            // artworkTools gathers the controls that showKind hides for lettering: the seven
            // drawing tools, the selection and trash buttons and their separators. Zoom and undo
            // or redo are left out, so they stay for every kind.
            var artworkTools = new List<Control>(tools);
            toolColumn.Controls.Add(CreateSeparator());
            // Zooming in by 1.2 and out by 1/1.2 are inverse steps, so one of each returns to the
            // same zoom.
            icon(ToolGlyph.ZoomIn, "Aproximar", () => ZoomTarget().ZoomBy(1.2));
            icon(ToolGlyph.ZoomOut, "Afastar", () => ZoomTarget().ZoomBy(1 / 1.2));
            icon(ToolGlyph.Fit, "Ajustar à área", () => ZoomTarget().ResetZoom());
            toolColumn.Controls.Add(CreateSeparator());
            // The undo and redo buttons are kept in fields, and UpdateHistoryButtons refreshes
            // them at start-up.
            undoButton = icon(ToolGlyph.Undo, "Desfazer (Ctrl+Z)", () => UndoClick(this, EventArgs.Empty));
            redoButton = icon(ToolGlyph.Redo, "Refazer (Ctrl+Y)", () => RedoClick(this, EventArgs.Empty));
            var selectionSeparator = CreateSeparator();
            toolColumn.Controls.Add(selectionSeparator);
            artworkTools.Add(selectionSeparator);
            artworkTools.Add(icon(ToolGlyph.FillSelection, "Construir a seleção", ApplySelectionOn));
            artworkTools.Add(icon(ToolGlyph.ClearSelection, "Apagar a seleção", ApplySelectionOff));
            artworkTools.Add(icon(ToolGlyph.FlipHorizontal, "Espelhar a seleção na horizontal", FlipSelectionHorizontal));
            artworkTools.Add(icon(ToolGlyph.FlipVertical, "Espelhar a seleção na vertical", FlipSelectionVertical));
            artworkTools.Add(icon(ToolGlyph.RotateLeft, "Girar a seleção para a esquerda", RotateSelectionLeft));
            artworkTools.Add(icon(ToolGlyph.RotateRight, "Girar a seleção para a direita", RotateSelectionRight));
            artworkTools.Add(icon(ToolGlyph.ScaleDown, "Reduzir a seleção", ShrinkSelection));
            artworkTools.Add(icon(ToolGlyph.ScaleUp, "Ampliar a seleção", GrowSelection));
            var trashSeparator = CreateSeparator();
            toolColumn.Controls.Add(trashSeparator);
            artworkTools.Add(trashSeparator);
            artworkTools.Add(icon(ToolGlyph.Trash, "Remover imagem", () => RemoveImageClick(this, EventArgs.Empty)));
            // The delegate measures the column only when it is called: at its fixed width with no
            // height limit, it reports how tall the wrapped icons need to be.
            toolColumnHeight = () => toolColumn.GetPreferredSize(new Size(toolColumn.Width, 0)).Height;

            // --- Páginas do editor (esquerda) ----------------------------------------------
            editorTabs = new WorkspaceTabs { ExpandedHeight = leftTabsHeight };
            previewModelTabs = new WorkspaceTabs { ExpandedHeight = rightTabsHeight };
            var demo = Button("Exemplo", () => DemoClick(this, EventArgs.Empty));
            // One panel per page is built once. The image, size and blade pages are shared by
            // several kinds, so showKind moves these same instances in and out of the tab strip.
            var imagePage = Page("Imagem",
                Row(Button("Abrir imagem", BrowseImage, true), demo, Button("Remover imagem", () => RemoveImageClick(this, EventArgs.Empty)), splitSheet),
                Row(Field("Conversão", conversion), Field("Sensibilidade", sensitivity), Field("Limiar", threshold), invert),
                Row(Field("Engrossar traço", weight), Field("Suavizar", smooth), Field("Poeira", dust), Field("Fechar falhas", closeGaps), Field("Suavizar linhas", lineCurve)),
                Row(Field("Ferramenta", brush), Field("Pincel (px)", brushSize), Button("Limpar retoques", ClearBrush)),
                Row(Field("Legenda", caption), Field("Tamanho (%)", textSize), Field("X (%)", textX), Field("Y (%)", textY)));
            // This page carries the shared measures that feed the Change handler.
            var sizePage = Page("Medidas",
                Row(Field("Largura ou diâmetro (mm)", width), Field("Base (mm)", baseHeight), Field("Altura (mm)", detail), Field("Traço ou parede (mm)", wall)),
                Row(Field("Suavizar contorno externo", bladeCurve), Hint("Valem para o carimbo, o cortador e a forma.")));
            // The stamp page also holds the drawing's placement and size, and designWidthMm and
            // designLengthMm are linked through LinkDesignSize below.
            var stampPage = Page("Carimbo",
                Row(Field("Tipo", stampStyle), mirror, Field("Largura no topo (%)", topWidth), Field("Largura embaixo (%)", bottomWidth)),
                Row(Field("Suavizar", curve), Field("Arredondar relevo (mm)", bevel), Field("Engrossar relevo", reliefWeight)),
                Row(Field("Desenho X (mm)", offsetX), Field("Desenho Y (mm)", offsetY), Button("Centralizar desenho", CenterDrawing)),
                Row(designAuto, designKeep, Field("Largura do desenho (mm)", designWidthMm), Field("Comprimento (mm)", designLengthMm)),
                Row(Button("Exportar desenho, base e cabo", ExportComponentsAsync)));
            var handlePage = Page("Cabo",
                Row(Field("Estilo do cabo", handleStyle), Field("Altura (mm)", gripHeight), Field("Diâmetro (mm)", gripDiameter)),
                Row(Field("Topo do cabo (%)", handleJoin), Button("Junção total", ResetHandleJoin), Field("Arredondar base (mm)", baseRound), footRim),
                Row(Button("Cabo padrão", ResetHandle)));
            var bladePage = Page("Lâmina",
                Row(Field("Ponta (mm)", tipWidth), Field("Altura da ponta (mm)", tipHeight)),
                Row(Field("Aba (mm)", lipWidth), Field("Altura da aba (mm)", lipHeight)));
            // The ejector fields all feed EjectorValueChanged, and UpdateEjectorControls sets them
            // up according to the chosen style.
            var ejectorPage = Page("Ejetor",
                Row(Field("Estilo", ejectStyle), Field("Altura da placa (mm)", ejectBody), Field("Haste (mm)", ejectStemHeight), Field("Diâmetro da haste (mm)", ejectStemWidth)),
                Row(Field("Pegador largura (mm)", ejectGripWidth), Field("Pegador altura (mm)", ejectGripHeight), Field("Folga (mm)", ejectClearance)),
                Row(Field("X (mm)", ejectX), Field("Y (mm)", ejectY), Button("Centralizar ejetor", CenterEjector), Button("Ajustar haste", FitEjectorStem)),
                Row(Field("Marcação", ejectMarkStyle), Field("Relevo (mm)", ejectMarkHeight), Field("Boleado (mm)", ejectDome), Button("Ver marcação", ShowEjector)));
            // The mold page is refreshed by UpdateMoldControls whenever the type, the profile or
            // the wick box changes.
            var moldPage = Page("Forma",
                Row(Field("Tipo", moldType), Field("Perfil", moldProfile), Field("Ângulo de saída (°)", moldDraft), Field("Detalhes do desenho no fundo (mm)", moldDetail)),
                Row(moldWick, Field("Diâmetro do furo (mm)", moldWickDiameter), Field("Furo X (mm)", moldWickX), Field("Furo Y (mm)", moldWickY)),
                Row(Field("Silicone: lateral (mm)", moldGap), Field("Silicone: topo (mm)", moldCover)));
            // The two colour buttons are kept in locals so that the colour-store handlers and the
            // start-up code can recolour them.
            var initialColorButton = Button("Cor da inicial", ChooseInitialColor);
            var nameColorButton = Button("Cor do nome", ChooseNameColor);
            var signPage = Page("Letreiro",
                Row(Field("Nome", signName), Field("Inicial", signInitial), Button("Exemplo", FillSampleName)),
                Row(Field("Fonte do nome", signFont), Field("Fonte da inicial", signInitialFont)),
                Row(initialColorButton, nameColorButton, Button("Limpar composição", ClearLettering)));
            var signSizePage = Page("Tamanhos",
                Row(Field("Altura (mm)", signHeight), Field("Base (mm)", signBase), Field("Espessura do nome (mm)", signRise)),
                Row(Field("Nome (%)", signNameScale), Field("Largura do nome (%)", signNameWidth), Field("Altura do nome (%)", signNameHeightScale)),
                Row(Field("Inicial (%)", signInitialScale), Field("Largura da inicial (%)", signInitialWidth), Field("Altura da inicial (%)", signInitialHeightScale)),
                Row(uniform2D, Button("Restaurar medidas", ResetLetteringDimensions)));
            var signPlacePage = Page("Posição",
                Row(Field("Nome X (mm)", signX), Field("Nome Y (mm)", signY), Field("Inicial X (mm)", signInitialX), Field("Inicial Y (mm)", signInitialY), Field("Inicial Z (mm)", signInitialZ), Button("Centralizar inicial", CenterInitial)),
                Row(Field("Encaixe (mm)", signInsert), Field("Elevar nome (mm)", signLift), Field("Folga (mm)", signGap), Field("Fundo (mm)", signFloor)),
                Row(Field("Mover nome X", nameMoveX), Field("Y", nameMoveY), Field("Z", nameMoveZ), Button("Descer nome", LowerName), Button("Subir nome", RaiseName), Button("Nome na base", ResetNameLift)));
            // Unlike the other pages, this one is stored in a field.
            signObjectsPage = Page("Objetos",
                Row(Field("Forma", signObjectShape), Field("Tamanho (mm)", signObjectSize), Field("Encaixe (mm)", signObjectInsert), Field("Espessura (mm)", signObjectThickness)),
                Row(signPalette, Button("Adicionar objeto", AddSignObject), Button("Remover objeto", RemoveSignObject)));
            var paintPage = Page("Pintura",
                Row(Field("Ferramenta", signPaintTool), Field("Camada (mm)", signPaintDepth)),
                Row(Button("Desfazer pintura", UndoLastPaint), Button("Limpar pintura", ClearPaint)));
            // The pages of each kind, in tab order.
            var kindPages = new[]
            {
                new[] { imagePage, sizePage, stampPage, handlePage },
                new[] { imagePage, sizePage, bladePage, ejectorPage },
                new[] { signPage, signSizePage, signPlacePage, signObjectsPage, paintPage },
                new[] { imagePage, sizePage, bladePage },
                new[] { imagePage, sizePage, moldPage },
                new Panel[0]
            };

            // --- Páginas da prévia (direita) -----------------------------------------------
            previewModelTabs.Add(
                Page("Posição",
                    Row(Field("Mover X (mm)", poseShift[0]), Field("Y", poseShift[1]), Field("Z", poseShift[2]), Field("Giro (°)", angle)),
                    Row(Field("Escala X (%)", poseScale[0]), Field("Y", poseScale[1]), Field("Z", poseScale[2]), uniform3D, Button("Restaurar posição", ResetPose))),
                Page("Exportar",
                    Row(Field("Formato", format), Button("Exportar", Save, true))),
                Page("Cortar",
                    Row(Field("Direção", axis), Field("Posição (%)", cutPosition), Button("Cortar peça", SplitSelectedAsync)),
                    Row(pin, Field("Diâmetro do pino (mm)", pinDiameter), Field("Folga (mm)", pinGap))),
                Page("Bambu Studio",
                    Row(Field("Mesa", plate), Field("Filamento", abs), printSupports),
                    Row(openBambuButton = Button("Abrir no Bambu Studio", OpenBambu), sliceBambuButton = Button("Fatiar todas para P1S", BambuSliceAsync, true))));

            // --- Coluna esquerda -------------------------------------------------------------
            var stampTool = Pick("Sem gizmo", "Mover", "Escala", "Caixa");
            stampTool.SelectedIndexChanged += delegate { viewer.GizmoMode = stampTool.SelectedIndex; };
            stampGizmoTool = stampTool;
            stampEditorHint = Hint("O traço escuro vira o relevo ou define o contorno.");
            // Two columns: the title on the left and the hint that showKind rewrites on the right.
            workspaceTitleRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, BackColor = Panel };
            workspaceTitleRow.Controls.Add(Title("Desenho"), 0, 0);
            workspaceTitleRow.Controls.Add(stampEditorHint, 1, 0);
            var viewCell = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = StarTheme.Viewport };
            // The three 2D surfaces share one cell; showKind brings the lettering canvas to the
            // front when it is needed.
            viewCell.Controls.Add(artwork); viewCell.Controls.Add(letteringCanvas); viewCell.Controls.Add(stampMosaic);
            var viewRow = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // WinForms docks controls from the back of the z-order, which here is the control
            // added last, so the tool column takes its left strip first and the filling view cell
            // gets what is left.
            viewRow.Controls.Add(viewCell); viewRow.Controls.Add(toolColumn);
            stampFocusControls = new Control[] { toolColumn };
            showMosaic = Button("Ver mosaico", ShowStampOverview);
            applyStampSettings = Button("Aplicar a todos os carimbos", ApplyStampSettings, true);
            var leftGrip = new SplitGrip(false); var leftTabsGrip = new SplitGrip(false);
            // The five rows are the title, the view, the editor tabs, the action row and the
            // bottom grip.
            workspaceLeft = Section(5);
            workspaceLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            workspaceLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 400));
            // The row object is kept so that the tabs can resize their own row through HostRow,
            // and applyLayout can update it.
            workspaceLeft.RowStyles.Add(stampEditorRow = new RowStyle(SizeType.Absolute, editorTabs.RowHeight));
            // A height of 0 keeps the mosaic and apply-to-all row hidden until other code gives it
            // height.
            workspaceLeft.RowStyles.Add(stampActionRow = new RowStyle(SizeType.Absolute, 0));
            workspaceLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            workspaceLeft.Controls.Add(workspaceTitleRow, 0, 0);
            workspaceLeft.Controls.Add(viewRow, 0, 1);
            workspaceLeft.Controls.Add(Stack(leftGrip, editorTabs), 0, 2);
            workspaceLeft.Controls.Add(Row(showMosaic, applyStampSettings), 0, 3);
            workspaceLeft.Controls.Add(leftTabsGrip, 0, 4);
            // Setting HostRow hands the row to the tab strip, which can then change its height
            // when the strip expands or collapses.
            editorTabs.HostRow = stampEditorRow;

            // --- Coluna direita --------------------------------------------------------------
            var rightGrip = new SplitGrip(false); var rightTabsGrip = new SplitGrip(false);
            var previewRow = new RowStyle(SizeType.Absolute, previewModelTabs.RowHeight);
            // The six rows are the header, the viewer, the preview tabs, the Apply row, the grip
            // and the part-size line.
            workspaceRight = Section(6);
            workspaceRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            workspaceRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 400));
            workspaceRight.RowStyles.Add(previewRow);
            workspaceRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            workspaceRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            workspaceRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            // The gizmo picker is placed in the right header, although it was built as part of the
            // left column.
            workspaceRight.Controls.Add(Row(Title("Prévia 3D"), Field("Peças", parts), Field("Gizmo", stampTool), Button("Centralizar vista", ResetViewClick)), 0, 0);
            workspaceRight.Controls.Add(viewer, 0, 1);
            workspaceRight.Controls.Add(Stack(rightGrip, previewModelTabs), 0, 2);
            workspaceRight.Controls.Add(Row(Button("Aplicar", Generate, true), live, applyState), 0, 3);
            workspaceRight.Controls.Add(rightTabsGrip, 0, 4);
            workspaceRight.Controls.Add(Row(partSizes), 0, 5);
            // As on the left, the tab strip gets its row so that it can resize it.
            previewModelTabs.HostRow = previewRow;

            // --- Corpo rolável ---------------------------------------------------------------
            var columnGrip = new SplitGrip(true);
            // The body is docked to the top with a fixed height inside the scroller, so it can be
            // taller than the visible area and scroll. The columns are a percentage, a 10-pixel
            // grip and the remaining percentage.
            workspaceBody = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 1, Height = 900, Padding = new Padding(8, 6, 8, 6), Margin = Padding.Empty, BackColor = Canvas };
            workspaceBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, leftShare));
            workspaceBody.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10));
            workspaceBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100 - leftShare));
            workspaceBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            workspaceBody.Controls.Add(workspaceLeft, 0, 0);
            workspaceBody.Controls.Add(columnGrip, 1, 0);
            workspaceBody.Controls.Add(workspaceRight, 2, 0);
            scroller = new ScrollHost { BackColor = Canvas };
            scroller.Controls.Add(workspaceBody);
            // The four surfaces that zoom or draw are each registered with the scroller through
            // KeepWheel.
            scroller.KeepWheel(artwork); scroller.KeepWheel(letteringCanvas); scroller.KeepWheel(viewer); scroller.KeepWheel(stampMosaic);

            // Grips: the columns' share, the views' heights and the tabs' heights.
            float startShare = 0, startLeft = 0, startRight = 0, startLeftTabs = 0, startRightTabs = 0;
            // Pushes the current share and heights into both tables and both tab strips, then
            // calls FitWorkspace; every grip drag runs it.
            Action applyLayout = () =>
            {
                workspaceBody.ColumnStyles[0].Width = leftShare; workspaceBody.ColumnStyles[2].Width = 100 - leftShare;
                editorTabs.ExpandedHeight = leftTabsHeight; previewModelTabs.ExpandedHeight = rightTabsHeight;
                // A row at height 0 is left collapsed, so dragging does not bring back a hidden
                // editor row.
                if (stampEditorRow.Height > 0) stampEditorRow.Height = editorTabs.RowHeight;
                previewRow.Height = previewModelTabs.RowHeight;
                FitWorkspace();
            };
            foreach (var grip in new[] { columnGrip, leftGrip, rightGrip, leftTabsGrip, rightTabsGrip })
            {
                // All five grips take the same snapshot, whichever one is pressed.
                grip.Pressed += () => { startShare = leftShare; startLeft = leftViewDelta; startRight = rightViewDelta; startLeftTabs = leftTabsHeight; startRightTabs = rightTabsHeight; };
                // The layout is saved once, when the grip is released, and not on every move.
                grip.Released += SaveLayout;
            }
            // The pixel offset becomes a percentage of the body width; Math.Max(1, ...) avoids
            // dividing by zero when the width is 0. Example: with 1000 px and a start of 48, a 100
            // px drag gives 58, while a 400 px drag would give 88 and is clamped to 75.
            columnGrip.Dragged += offset => { leftShare = Math.Max(20, Math.Min(75, startShare + offset * 100f / Math.Max(1, workspaceBody.ClientSize.Width))); applyLayout(); };
            // The view deltas are not clamped here; the two views simply follow the drag.
            leftGrip.Dragged += offset => { leftViewDelta = startLeft + offset; applyLayout(); };
            rightGrip.Dragged += offset => { rightViewDelta = startRight + offset; applyLayout(); };
            // The tab heights stay between 120 and 900. Example: from 223, a drag of -150 would
            // give 73, so 120 is used.
            leftTabsGrip.Dragged += offset => { leftTabsHeight = Math.Max(120, Math.Min(900, startLeftTabs + offset)); applyLayout(); };
            rightTabsGrip.Dragged += offset => { rightTabsHeight = Math.Max(120, Math.Min(900, startRightTabs + offset)); applyLayout(); };

            // --- Cabeçalho, corpo e rodapé ---------------------------------------------------
            var header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = StarTheme.Surface, Padding = new Padding(14, 0, 8, 0), Margin = Padding.Empty };
            header.Controls.Add(new LogoMark(28) { Margin = new Padding(0, 12, 10, 0) });
            // One mode button per kind; type copies i so that each click switches to its own kind.
            for (int i = 0; i < ProjectLibrary.Kinds.Length; i++)
            {
                int type = i;
                var mode = new StarButton(false) { Text = ProjectLibrary.Kinds[i], Font = StarTheme.Small, Margin = new Padding(0, 12, 4, 0) };
                mode.Click += delegate { SwitchMode(type); };
                modeButtons.Add(mode);
                header.Controls.Add(mode);
            }
            header.Controls.Add(projectTitle);
            // "Modelo" holds the settings files, as RestoreLatest's message names it.
            var presets = Button("Modelo ▾", delegate { });
            var presetMenu = new ContextMenuStrip();
            presetMenu.Items.Add("Salvar configurações…", null, delegate { SavePreset(); });
            presetMenu.Items.Add("Carregar configurações…", null, delegate { LoadPreset(); });
            presets.Click += delegate { presetMenu.Show(presets, 0, presets.Height); };
            // The three header actions share the same top margin, which lines them up with the
            // mode buttons.
            foreach (var action in new[] { Button("Início", NewProject), Button("Salvar", SaveProjectNow, true), presets })
            {
                action.Margin = new Padding(0, 11, 6, 0);
                header.Controls.Add(action);
            }
            // The version button shows Updater.CurrentText and opens the release history.
            var releases = new StarButton(false) { Text = "Versão " + Updater.CurrentText, Quiet = true, Margin = new Padding(0, 2, 8, 2) };
            releases.Click += ShowReleaseHistory;
            checkUpdates.Click += CheckUpdatesClick;
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = StarTheme.Surface, Padding = new Padding(12, 0, 8, 0), Margin = Padding.Empty };
            // The footer runs from left to right: status, update info, the update check and the
            // version.
            footer.Controls.AddRange(new Control[] { status, updateInfo, checkUpdates, releases });
            var bodyCell = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // The scroller and the converter share the body cell, and the converter, once docked
            // to fill, covers it whenever it is visible.
            bodyCell.Controls.Add(scroller); bodyCell.Controls.Add(converter);
            converter.Dock = DockStyle.Fill;
            // The workspace starts hidden; the header takes 54 px, the footer 34, and the body the
            // rest.
            workspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, BackColor = Canvas, Visible = false };
            workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            workspace.Controls.Add(header, 0, 0); workspace.Controls.Add(bodyCell, 0, 1); workspace.Controls.Add(footer, 0, 2);
            // Both the workspace and the home screen are children of the form; ShowHome at the end
            // chooses which one shows.
            Controls.Add(workspace); Controls.Add(home);

            // --- Eventos ----------------------------------------------------------------------
            Load += MaximizeOnLoad; FormClosing += SaveBeforeClosing; Resize += WorkspaceResized;
            scroller.Resize += WorkspaceResized; workspaceTitleRow.SizeChanged += WorkspaceLayoutChanged;
            home.Create += Create; home.OpenProject += Open; home.DeleteProject += Delete;
            converter.SettingsChanged += SettingChanged;
            projectTitle.TextChanged += SettingChanged;
            // Both tab strips report selection and height changes to the same handler.
            foreach (var tabs in new[] { editorTabs, previewModelTabs }) { tabs.SelectionChanged += EditorTabsChanged; tabs.HeightChanged += EditorTabsChanged; }
            artwork.PaintMask += PaintMask; artwork.ApplyRegion += ApplyRegion; artwork.ReplaceRegion += ReplaceRegion;
            artwork.StrokeFinished += StrokeFinished; artwork.StrokeSliding += StrokeSliding; artwork.SelectionEdited += SelectionEdited;
            artwork.DragEnter += ArtworkDragEnter; artwork.DragDrop += ArtworkDragDrop;
            viewer.PoseEdited += ApplyPose; viewer.NameMoved += MoveName; viewer.InitialMoved += MoveInitial; viewer.StampPicked += FocusStamp;
            viewer.Resize += ViewerResized;
            stampMosaic.Selected += FocusStamp;
            letteringCanvas.Edited += Adjust2D; letteringCanvas.PaintAdded += AddPaintArea; letteringCanvas.PiecePainted += ApplyPartColor;
            // Parts 0 and 1 are not objects; objects start at part 2, so part 3 maps to
            // objects[1].
            letteringCanvas.PartSelected += part =>
            {
                // An object's size shows in its field without counting as an edit.
                var objects = SignObject.Parse(signObjectsSetting.Text);
                // The guard skips the first two parts and any index past the list. Example: with
                // two objects, part 4 gives 2, which is not below 2, so nothing happens.
                if (part < 2 || part - 2 >= objects.Count) return;
                syncingObjectSize = true;
                // The finally clears the flag even when SetRange throws, so the field is never
                // left stuck in syncing mode.
                try { SetRange(signObjectSize, objects[part - 2].Size); } finally { syncingObjectSize = false; }
            };
            signPalette.ColorChanged += PaletteColorChanged;
            threshold.ValueChanged += ThresholdChanged;
            conversion.SelectedIndexChanged += MaskModeChanged;
            invert.CheckedChanged += MaskOptionChanged;
            foreach (var field in new[] { weight, smooth, dust, sensitivity, closeGaps }) field.ValueChanged += MaskOptionChanged;
            lineCurve.ValueChanged += LineCurveChanged;
            caption.TextChanged += SignTextChanged;
            foreach (var field in new[] { textSize, textX, textY }) field.ValueChanged += InitialTextChanged;
            angle.ValueChanged += AngleChange; parts.SelectedIndexChanged += PartChange;
            brush.SelectedIndexChanged += BrushChange; brushSize.ValueChanged += BrushSize;
            pin.CheckedChanged += PinSwitch; live.CheckedChanged += LiveChange;
            signPaintTool.SelectedIndexChanged += PaintToolChanged; signObjectSize.ValueChanged += ObjectSizeChanged;
            uniform2D.CheckedChanged += Uniform2DChanged; uniform3D.CheckedChanged += Uniform3DChanged;
            foreach (var field in poseShift) field.ValueChanged += PoseChanged;
            foreach (var field in poseScale) field.ValueChanged += ScaleChanged;
            foreach (var field in new[] { nameMoveX, nameMoveY, nameMoveZ }) field.ValueChanged += NameMoveChanged;
            signInsert.ValueChanged += SignInsertChanged;
            designKeep.CheckedChanged += DesignKeepChanged; designAuto.CheckedChanged += DesignAutoChanged;
            // The two sizes are linked in both directions; the flag differs for width and length.
            LinkDesignSize(designWidthMm, designLengthMm, true); LinkDesignSize(designLengthMm, designWidthMm, false);
            // Multicast handlers run in the order they were attached, so on a style change
            // EjectorStyleChanged runs first, then the controls update, then EjectorValueChanged.
            ejectStyle.SelectedIndexChanged += EjectorStyleChanged;
            ejectStyle.SelectedIndexChanged += delegate { UpdateEjectorControls(); };
            foreach (var field in new[] { ejectBody, ejectStemHeight, ejectStemWidth, ejectGripWidth, ejectGripHeight, ejectClearance, ejectX, ejectY, ejectMarkHeight, ejectDome }) field.ValueChanged += EjectorValueChanged;
            ejectStyle.SelectedIndexChanged += EjectorValueChanged; ejectMarkStyle.SelectedIndexChanged += EjectorValueChanged;
            // The mold controls are updated by handlers attached before MoldValueChanged, so they
            // are already adjusted when that handler runs.
            moldProfile.SelectedIndexChanged += delegate { UpdateMoldControls(); }; moldType.SelectedIndexChanged += delegate { UpdateMoldControls(); };
            moldWick.CheckedChanged += delegate { UpdateMoldControls(); };
            moldProfile.SelectedIndexChanged += MoldValueChanged; moldType.SelectedIndexChanged += MoldValueChanged; moldWick.CheckedChanged += MoldValueChanged;
            foreach (var field in new[] { moldDraft, moldWickDiameter, moldWickX, moldWickY, moldDetail, moldGap, moldCover }) field.ValueChanged += MoldValueChanged;
            // The stamp and handle shape fields all feed ShapeValueChanged.
            foreach (var field in new[] { topWidth, bottomWidth, curve, bevel, reliefWeight, baseRound, handleJoin, gripHeight, gripDiameter }) field.ValueChanged += ShapeValueChanged;
            handleStyle.SelectedIndexChanged += ShapeValueChanged; stampStyle.SelectedIndexChanged += ShapeValueChanged;
            mirror.CheckedChanged += ShapeValueChanged; footRim.CheckedChanged += ShapeValueChanged;
            // The shared measures and the blade fields all feed the same Change handler.
            foreach (var field in new[] { width, baseHeight, detail, wall, bladeCurve, tipWidth, tipHeight, lipWidth, lipHeight }) field.ValueChanged += Change;
            offsetX.ValueChanged += OffsetValueChanged; offsetY.ValueChanged += OffsetValueChanged;
            foreach (var field in new[] { signHeight, signBase, signRise, signFloor, signNameScale, signInitialScale, signX, signY, signInitialX, signInitialY, signInitialZ,
                signInitialWidth, signInitialHeightScale, signNameWidth, signNameHeightScale, signLift, signInsert })
                field.ValueChanged += delegate { LetteringLayoutChanged(); };
            signFont.SelectedIndexChanged += delegate { LetteringLayoutChanged(); }; signInitialFont.SelectedIndexChanged += delegate { LetteringLayoutChanged(); };
            // The gap only feeds SignValueChanged and does not trigger a layout pass.
            signGap.ValueChanged += SignValueChanged;
            foreach (var field in new[] { signObjectInsert, signObjectThickness, signPaintDepth }) field.ValueChanged += LetteringValueChanged;
            // For each lettering store, the layout handler is attached first and so runs before
            // LetteringEdited.
            foreach (var store in new[] { signName, signInitial, signObjectsSetting, signPaintSetting })
            {
                store.TextChanged += delegate { LetteringLayoutChanged(); };
                store.TextChanged += LetteringEdited;
            }
            // ReadColor falls back to the default colour, so the button still gets a colour when
            // the stored text cannot be read.
            initialColorSetting.TextChanged += delegate { RefreshLetteringColors(); UpdateColorButton(initialColorButton, ReadColor(initialColorSetting.Text, DefaultInitialColor)); };
            nameColorSetting.TextChanged += delegate { RefreshLetteringColors(); UpdateColorButton(nameColorButton, ReadColor(nameColorSetting.Text, DefaultNameColor)); };
            // The kind decides which 2D surface, which editor pages and which tools are shown.
            Action showKind = () =>
            {
                // Math.Max turns an index of -1, meaning no selection, into kind 0.
                int type = Math.Max(0, kind.SelectedIndex);
                bool lettering = type == LetteringMode;
                letteringCanvas.Visible = lettering;
                // When lettering, the artwork is hidden and the canvas is brought to the front;
                // for other kinds the artwork's visibility is not set here.
                if (lettering) { artwork.Visible = false; letteringCanvas.BringToFront(); }
                foreach (var control in artworkTools) control.Visible = !lettering;
                // A page can appear in several kinds, so Distinct leaves one instance of each.
                // Every page that does not belong to this kind is removed. Example: kind 3 keeps
                // image, size and blade and drops the stamp, handle, ejector, lettering and mold
                // pages.
                foreach (var page in kindPages.SelectMany(list => list).Distinct().Where(page => !kindPages[type].Contains(page)).ToList()) editorTabs.Remove(page);
                // Inserting at 0, 1, 2 and so on makes the tab order follow this kind's row in
                // kindPages.
                for (int i = 0; i < kindPages[type].Length; i++) editorTabs.Insert(i, kindPages[type][i]);
                // The current tab is kept if it belongs to the kind, otherwise the first page is
                // selected; an empty row leaves the selection alone.
                if (kindPages[type].Length > 0 && !kindPages[type].Contains(editorTabs.SelectedTab)) editorTabs.SelectedTab = kindPages[type][0];
                // Only kinds other than 0 set the hint here: the lettering text, the ModularMode
                // text, or the outline text for the rest.
                if (type != 0) stampEditorHint.Text = lettering ? "Arraste as peças para compor o letreiro." : type == ModularMode ? "Cada cor da ilustração vira um cortador." : "O traço escuro define o contorno.";
                RefreshStampChrome();
                // The mask is not rebuilt while loading is set.
                if (!loading) UpdateMask();
            };
            kind.SelectedIndexChanged += delegate { showKind(); };

            // Maps each saved key to its control. A collection initializer calls Add, so a
            // repeated key throws when the window is built. The loop below marks every control
            // here as an edit source.
            presetFields = new Dictionary<string, Control>
            {
                { "modelo", kind }, { "diametro", width }, { "texto", caption }, { "letreiro_nome", signName }, { "letreiro_inicial", signInitial },
                { "rotacao", angle }, { "espessura_base", baseHeight }, { "altura_relevo", detail }, { "traco_contorno", wall }, { "tipo_relevo", stampStyle },
                { "espelhar", mirror }, { "largura_topo", topWidth }, { "largura_inferior", bottomWidth }, { "espessura_relevo", reliefWeight },
                { "suavizar_contorno", curve }, { "arredondamento_relevo", bevel }, { "desenho_x", offsetX }, { "desenho_y", offsetY },
                { "arredondamento_base", baseRound }, { "estilo_cabo", handleStyle }, { "altura_cabo", gripHeight }, { "diametro_pegador", gripDiameter },
                { "topo_cabo", handleJoin }, { "borda_pegador", footRim }, { "ejetor_altura", ejectBody }, { "ejetor_estilo", ejectStyle },
                { "ejetor_haste_altura", ejectStemHeight }, { "ejetor_haste_diametro", ejectStemWidth }, { "folga_ejetor", ejectClearance },
                { "ejetor_pegador_largura", ejectGripWidth }, { "ejetor_pegador_altura", ejectGripHeight }, { "ejetor_x", ejectX }, { "ejetor_y", ejectY },
                { "ejetor_relevo", ejectMarkHeight }, { "ejetor_marca_tipo", ejectMarkStyle }, { "ejetor_boleado", ejectDome },
                { "forma_perfil", moldProfile }, { "forma_angulo", moldDraft }, { "forma_furo", moldWick }, { "forma_furo_diametro", moldWickDiameter },
                { "forma_furo_x", moldWickX }, { "forma_furo_y", moldWickY }, { "forma_detalhe", moldDetail }, { "forma_tipo", moldType },
                { "forma_silicone_lateral", moldGap }, { "forma_silicone_topo", moldCover },
                { "letreiro_altura", signHeight }, { "letreiro_base", signBase }, { "letreiro_espessura_nome", signRise }, { "letreiro_encaixe", signInsert },
                { "letreiro_elevar_nome", signLift }, { "letreiro_x", signX }, { "letreiro_y", signY }, { "letreiro_inicial_z", signInitialZ },
                { "letreiro_tamanho_inicial", signInitialScale }, { "letreiro_inicial_sy", signInitialHeightScale },
                { "escala_3d_x", poseScale[0] }, { "escala_3d_y", poseScale[1] }, { "escala_3d_z", poseScale[2] },
                { "desenho_auto", designAuto }, { "desenho_proporcao", designKeep },
                { "letreiro_cor_inicial", initialColorSetting }, { "letreiro_cor_nome", nameColorSetting },
                { "letreiro_objetos", signObjectsSetting }, { "letreiro_pinturas", signPaintSetting },
                { "letreiro_objeto_encaixe", signObjectInsert }, { "letreiro_objeto_espessura", signObjectThickness }, { "letreiro_pintura_camada", signPaintDepth },
                // Edited in the same places, so undo and the saved project keep them too.
                { "limiar", threshold }, { "conversao", conversion }, { "inverter", invert }, { "sensibilidade", sensitivity }, { "engrossar_traco", weight },
                { "suavizar", smooth }, { "poeira", dust }, { "fechar_falhas", closeGaps }, { "suavizar_linhas", lineCurve },
                { "texto_tamanho", textSize }, { "texto_x", textX }, { "texto_y", textY }, { "suavizar_lamina", bladeCurve },
                { "ponta_largura", tipWidth }, { "ponta_altura", tipHeight }, { "aba_largura", lipWidth }, { "aba_altura", lipHeight },
                { "desenho_largura", designWidthMm }, { "desenho_comprimento", designLengthMm },
                { "letreiro_fonte", signFont }, { "letreiro_fonte_inicial", signInitialFont }, { "letreiro_tamanho_nome", signNameScale },
                { "letreiro_nome_sx", signNameWidth }, { "letreiro_nome_sy", signNameHeightScale }, { "letreiro_inicial_sx", signInitialWidth },
                { "letreiro_inicial_x", signInitialX }, { "letreiro_inicial_y", signInitialY }, { "letreiro_folga", signGap }, { "letreiro_fundo", signFloor },
                { "posicao_3d_x", poseShift[0] }, { "posicao_3d_y", poseShift[1] }, { "posicao_3d_z", poseShift[2] }
            };
            // The event is chosen by control type. TextBoxes, the hidden stores included, fall to
            // TextChanged.
            foreach (var field in presetFields.Values)
            {
                if (field is NumericUpDown) ((NumericUpDown)field).ValueChanged += Edited;
                else if (field is ComboBox) ((ComboBox)field).SelectedIndexChanged += Edited;
                else if (field is CheckBox) ((CheckBox)field).CheckedChanged += Edited;
                else if (field is TrackBar) ((TrackBar)field).ValueChanged += Edited;
                else field.TextChanged += Edited;
            }

            // --- Início ------------------------------------------------------------------------
            LoadLayout();
            applyLayout();
            RestoreLatest();
            // This snapshot is taken before the refresh calls below.
            startupValues = CaptureControls();
            // Change events fire only when a value differs, so a restored value equal to its
            // default fires nothing; these calls push every dependent state once by hand, with
            // null as the sender.
            PinSwitch(null, EventArgs.Empty); UpdateMoldControls(); UpdateEjectorControls(); PaletteColorChanged();
            // The viewer's uniform-scale flag is copied directly instead of going through
            // Uniform3DChanged.
            PaintToolChanged(null, EventArgs.Empty); Uniform2DChanged(null, EventArgs.Empty); viewer.UniformScale = uniform3D.Checked;
            UpdateColorButton(initialColorButton, ReadColor(initialColorSetting.Text, DefaultInitialColor));
            UpdateColorButton(nameColorButton, ReadColor(nameColorSetting.Text, DefaultNameColor));
            // showKind runs by hand because restoring a kind equal to the current index raises no
            // SelectedIndexChanged, and the pages must still match it.
            RefreshLetteringColors(); RefreshLettering(); showKind();
            UpdateHistoryButtons(); UpdateModeButtons(); UpdateApplyState();
            // The home screen is shown last, so the window opens on it with the workspace already
            // built.
            ShowHome();
        }

        /// <summary>
        /// A grip above a tab strip, both in one table cell.
        /// </summary>
        static Control Stack(SplitGrip grip, Control below)
        {
            var stack = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            grip.Dock = DockStyle.Top; grip.Height = 8;
            // Docking starts from the back of the z-order, that is, from the control added last,
            // so the grip claims its 8 px at the top first and the tab strip fills the rest.
            stack.Controls.Add(below); stack.Controls.Add(grip);
            below.Dock = DockStyle.Fill;
            return stack;
        }
    }
}
