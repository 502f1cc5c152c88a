/*
 * Turns a file, clipboard data, a drop or a drawn demo into a grayscale sample grid with a
 * 14-pixel white border, then builds a boolean mask from it using a threshold, per-pixel brush
 * overrides and an optional text caption. Single images end in LoadImage, which resets the 3D
 * parts, picks a threshold unless a preset was applied and calls UpdateMask. Several files in the
 * first kind become stamp tiles instead. Brush and region tools write +1/-1 into edits, which
 * UpdateMask lays over the converted mask. The rest provides themed control factories, keyboard
 * shortcuts and status text that is marshalled to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BraveLix {
internal sealed partial class Studio : Form {
  /// <summary>
  /// Clears cuts, solids and meshes, stops live updating and auto-apply, marks the model dirty and
  /// increments revision; pixels, edits and history are left untouched.
  /// </summary>
  void ResetGeneratedModel() {
    started = false;
    queued = false;
    dirty = true;
    revision++;
    liveTimer.Stop();
    autoApply = false;
    cuts.Clear();
    solids.Clear();
    meshes.Clear();
    SetParts(0);
    viewer.ResetView();
  }

  /// <summary>
  /// Draws a 16-pixel gradient ball at (5,5) whose colors depend on sample 0, 1 or 2, with a
  /// fallback for any other value; sample 3 adds a white arc over the upper-left quarter, and
  /// sample 1 adds a teal wedge starting at 20° and sweeping 108°.
  /// </summary>
  static void PaintSwatch(Graphics graphics, int sample) {
    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    var ball = new Rectangle(5, 5, 16, 16);
    var body = sample == 2 ? Color.FromArgb(162, 246, 255) : sample == 1 ? Color.FromArgb(246, 226, 255) : sample == 0 ? Color.White : Color.FromArgb(255, 250, 240);
    var accent = sample == 2 ? Color.FromArgb(23, 103, 254) : sample == 1 ? Color.FromArgb(122, 78, 220) : sample == 0 ? Color.FromArgb(99, 104, 119) : Color.FromArgb(70, 62, 52);
    using (var skin = new System.Drawing.Drawing2D.LinearGradientBrush(ball, body, accent, 55F))
      graphics.FillEllipse(skin, ball);
    if (sample == 3) using (var highlight = new Pen(Color.FromArgb(150, 255, 255, 255), 1.2F))
      graphics.DrawArc(highlight, 7, 7, 12, 12, 180, 90);
    if (sample == 1) using (var portal = new SolidBrush(Color.FromArgb(74, 234, 198)))
      graphics.FillPie(portal, ball, 20, 108);
  }

  /// <summary>
  /// Each row gets a fixed 51-pixel height; with more than three rows the table docks to the top
  /// with an explicit height so the panel's AutoScroll can scroll it, e.g. 5 rows give a 255-pixel
  /// table.
  /// </summary>
  static Panel Page(string title, params Control[] rows) {
    var page = new Panel { Text = title, BackColor = StarTheme.Card };
    var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, BackColor = StarTheme.Card };
    if (rows.Length > 3) { page.AutoScroll = true; table.Dock = DockStyle.Top; table.Height = rows.Length * 51; }
    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    for (var i = 0; i < rows.Length; i++) {
      table.RowStyles.Add(new RowStyle(SizeType.Absolute, 51));
      table.Controls.Add(rows[i], 0, i);
    }
    page.Controls.Add(table);
    return page;
  }

  /// <summary>
  /// RowCount is set but no row styles are added here, only the single full-width column.
  /// </summary>
  static TableLayoutPanel Section(int rows) {
    var table = new RoundedTable { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows,
      BackColor = Panel, Radius = 8, Padding = new Padding(14, 10, 14, 12), Margin = new Padding(5) };
    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    return table;
  }

  /// <summary>
  /// No wrapping plus AutoSize keeps children on one line that grows with them.
  /// </summary>
  static FlowLayoutPanel Flow() {
    return new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
  }

  static FlowLayoutPanel Row(params Control[] controls) {
    var row = Flow();
    row.Dock = DockStyle.Fill;
    row.AutoScroll = true;
    row.Controls.AddRange(controls);
    // On every resize the widths and horizontal margins of all non-label controls are summed, and
    // each label's maximum width becomes what remains minus its own margin and 4, never below 120.
    // E.g. a 500-pixel row with 200 fixed pixels and a 6-pixel label margin gives 290; height 0
    // leaves the height unbounded, so the label wraps.
    row.Resize += delegate {
      var fixedWidth = 0;
      foreach (Control control in row.Controls) if (!(control is Label)) fixedWidth += control.Width + control.Margin.Horizontal;
      foreach (Control control in row.Controls) if (control is Label label) label.MaximumSize = new Size(Math.Max(120, row.ClientSize.Width - fixedWidth - label.Margin.Horizontal - 4), 0);
    };
    return row;
  }

  /// <summary>
  /// Stacks a small muted caption above the control; the control's margin is cleared so it lines up
  /// under the caption, and FrameInput receives both the wrapper and the control.
  /// </summary>
  static Control Field(string label, Control control) {
    var field = Flow();
    field.FlowDirection = FlowDirection.TopDown;
    field.Margin = new Padding(0, 0, 8, 0);
    field.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Muted, Font = StarTheme.Small, Margin = new Padding(0, 0, 0, 1) });
    control.Margin = Padding.Empty;
    field.Controls.Add(control);
    StarTheme.FrameInput(field, control);
    return field;
  }

  static Label Title(string title) {
    return new Label { Text = title, Font = StarTheme.Heading, AutoSize = true, ForeColor = Ink, Margin = new Padding(0, 4, 0, 0) };
  }

  static Label Hint(string value) {
    return new Label { Text = value, AutoSize = true, ForeColor = Muted, Font = StarTheme.Small, Margin = new Padding(0, 6, 0, 0) };
  }

  /// <summary>
  /// The click handler calls action directly, not through Run, so exceptions from it are not caught
  /// here.
  /// </summary>
  static Button Button(string title, Action action, bool primary = false) {
    var button = new StarButton(primary) { Text = title, Margin = new Padding(0, 5, 6, 2) };
    button.Click += delegate { action(); };
    return button;
  }

  /// <summary>
  /// Step follows precision: 1 for whole numbers, 0.1 for one decimal and 0.05 for two or more.
  /// Value is assigned after Minimum and Maximum, so it must lie in that range or NumericUpDown
  /// throws.
  /// </summary>
  static NumericUpDown Number(decimal min, decimal max, decimal value, int decimals = 0) {
    return new NumericUpDown { Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals,
      Increment = decimals == 0 ? new decimal(1) : decimals == 1 ? new decimal(.1) : new decimal(.05), Width = 72,
      BorderStyle = BorderStyle.FixedSingle, BackColor = StarTheme.Input, ForeColor = Ink };
  }

  /// <summary>
  /// Width is the widest entry measured in InputFont plus 36, at least 68; values.Max and
  /// SelectedIndex = 0 both need at least one value.
  /// </summary>
  static ComboBox Pick(params string[] values) {
    var box = new StarCombo { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 21, Font = InputFont, Width = Math.Max(68, values.Max(v => TextRenderer.MeasureText(v, InputFont).Width) + 36),
      BackColor = StarTheme.Input, ForeColor = Ink, Cursor = Cursors.Hand };
    box.DrawItem += delegate(object sender, DrawItemEventArgs e) {
      // The highlight applies only to rows in the open list; the edit portion always draws with
      // the input background.
      var selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
      using (var backing = new SolidBrush(selected ? StarTheme.Selected : StarTheme.Input)) e.Graphics.FillRectangle(backing, e.Bounds);
      // Index is -1 when there is no item to draw, so only the background is painted.
      if (e.Index < 0) return;
      var bounds = Rectangle.Inflate(e.Bounds, -4, 0);
      TextRenderer.DrawText(e.Graphics, box.Items[e.Index].ToString(), box.Font, bounds,
        box.Enabled ? Ink : Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    };
    box.Items.AddRange(values);
    box.SelectedIndex = 0;
    return box;
  }

  static CheckBox Check(string title, bool initial) {
    var box = new CheckBox { Text = title, AutoSize = true, Checked = initial, ForeColor = StarTheme.Text, Margin = new Padding(2, 18, 10, 0),
      FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
    box.FlatAppearance.BorderColor = StarTheme.Blend(StarTheme.Border, Color.White, .15);
    box.FlatAppearance.CheckedBackColor = StarTheme.Accent;
    box.FlatAppearance.MouseOverBackColor = StarTheme.Button;
    return box;
  }

  void Say(string s) {
    status.Text = s;
    UpdateApplyState();
  }

  /// <summary>
  /// Off the UI thread it re-posts itself through BeginInvoke. States are tested in order:
  /// generating, pending auto-apply, never started, manual pending, up to date. Because manual
  /// excludes pending, a dirty model with autoApply on reports that it will update by itself rather
  /// than asking for Aplicar. Only the manual state uses PendingColor.
  /// </summary>
  void UpdateApplyState() {
    if (IsDisposed) return;
    if (InvokeRequired) { BeginInvoke((Action)UpdateApplyState); return; }
    var pending = autoApply && dirty && !generating;
    var manual = started && dirty && !generating && !pending;
    applyState.Text = generating ? "Gerando o modelo 3D…" : pending ? "Edição 2D: o modelo 3D vai se atualizar sozinho…"
      : !started ? "Edições no 2D atualizam o 3D sozinhas; ajustes do 3D precisam de Aplicar."
      : manual ? "● Ajustes do 3D pendentes: clique em Aplicar para atualizar o modelo." : "✓ Modelo 3D atualizado com os ajustes atuais.";
    applyState.ForeColor = manual ? PendingColor : Muted;
  }

  /// <summary>
  /// Uses the first solid with a positive design width, and only when designAuto is checked.
  /// syncingDesign is reset in finally even if SetRange throws. designRatio is length over width,
  /// with width floored at 0.1, e.g. 120 by 80 gives 1.5.
  /// </summary>
  void ShowDesignSize() {
    var solid = solids.FirstOrDefault(p => p.DesignWidth > 0);
    if (solid == null || !designAuto.Checked) return;
    syncingDesign = true;
    try {
      SetRange(designWidthMm, solid.DesignWidth);
      SetRange(designLengthMm, solid.DesignLength);
      designRatio = solid.DesignLength / Math.Max(.1, solid.DesignWidth);
    } finally { syncingDesign = false; }
  }

  /// <summary>
  /// Callable from any thread; it forwards to Say through BeginInvoke when needed and ignores calls
  /// after disposal.
  /// </summary>
  public void Notify(string s) {
    if (IsDisposed) return;
    if (InvokeRequired) BeginInvoke((Action)delegate { Say(s); });
    else Say(s);
  }
  /// <summary>
  /// Backing delegate for the explicit event; RequestUpdateCheck invokes it directly and does
  /// nothing when no handler is attached.
  /// </summary>
  Action checkUpdatesRequested;
  public event Action CheckUpdatesRequested {
    add { checkUpdatesRequested += value; }
    remove { checkUpdatesRequested -= value; }
  }

  public void RequestUpdateCheck() {
    if (checkUpdatesRequested != null) checkUpdatesRequested();
  }

  /// <summary>
  /// Marshals itself to the UI thread; the check button stays disabled while busy is true.
  /// </summary>
  public void ShowUpdateState(string text, bool busy) {
    if (IsDisposed) return;
    if (InvokeRequired) { BeginInvoke((Action)delegate { ShowUpdateState(text, busy); }); return; }
    updateInfo.Text = text;
    checkUpdates.Enabled = !busy;
  }

  /// <summary>
  /// Any exception from action becomes a status message and an information box instead of
  /// propagating, and the wait cursor is cleared in finally whether the action succeeds or fails.
  /// </summary>
  void Run(Action action) {
    try {
      UseWaitCursor = true;
      action();
    } catch (Exception ex) {
      Say(ex.Message);
      MessageBox.Show(this, ex.Message, "BraveLix", MessageBoxButtons.OK, MessageBoxIcon.Information);
    } finally {
      UseWaitCursor = false;
    }
  }

  /// <summary>
  /// Shortcuts apply only when a project is open. While the converter is active, only paste, open
  /// and save are handled, and paste is skipped when a text box has focus so ordinary text pasting
  /// still works. Otherwise Ctrl+Z undoes, Ctrl+Y or Ctrl+Shift+Z redoes and Ctrl+Enter generates;
  /// paste and open need CanEditImage, and save flushes the editor first. Returning true keeps the
  /// key from the focused control.
  /// </summary>
  protected override bool ProcessCmdKey(ref Message msg, Keys key) {
    if (activeProject == null) return base.ProcessCmdKey(ref msg, key);
    if (ConverterActive) {
      if (key == (Keys.Control | Keys.V) && !(ActiveControl is TextBoxBase) &&
          (Clipboard.ContainsImage() || Clipboard.ContainsFileDropList())) { Run(converter.Paste); return true; }
      if (key == (Keys.Control | Keys.O)) { Run(converter.Browse); return true; }
      if (key == (Keys.Control | Keys.S)) { Run(delegate { SaveActiveProject(true); Say("Projeto salvo."); }); return true; }
      return base.ProcessCmdKey(ref msg, key);
    }
    if (key == (Keys.Control | Keys.Z)) { MoveHistory(-1); return true; }
    if (key == (Keys.Control | Keys.Y) || key == (Keys.Control | Keys.Shift | Keys.Z)) { MoveHistory(1); return true; }
    if (CanEditImage && key == (Keys.Control | Keys.V) && (Clipboard.ContainsImage() || Clipboard.ContainsFileDropList())) { Paste(); return true; }
    if (CanEditImage && key == (Keys.Control | Keys.O)) { Browse(); return true; }
    if (key == (Keys.Control | Keys.Enter)) { Generate(); return true; }
    if (key == (Keys.Control | Keys.S)) { Run(delegate { FlushEditor(); SaveActiveProject(true); Say("Projeto salvo."); }); return true; }
    return base.ProcessCmdKey(ref msg, key);
  }

  static bool CanImport(IDataObject data) {
    return data != null && (data.GetDataPresent(DataFormats.FileDrop) || data.GetDataPresent(DataFormats.Bitmap));
  }

  /// <summary>
  /// A non-empty file list wins over bitmap data; a null or empty list falls through to the bitmap,
  /// which throws a readable message if it is not an Image. The image is disposed after LoadImage
  /// returns.
  /// </summary>
  void ImportData(IDataObject data) {
    if (!CanImport(data)) throw new InvalidOperationException("Copie uma imagem ou um arquivo de imagem.");
    if (data.GetDataPresent(DataFormats.FileDrop)) {
      var files = (string[])data.GetData(DataFormats.FileDrop);
      if (files != null && files.Length > 0) { LoadFiles(files); return; }
    }
    using (var image = data.GetData(DataFormats.Bitmap) as Image) {
      if (image == null) throw new InvalidOperationException("A imagem não pôde ser lida.");
      LoadImage(image, "imagem-colada");
    }
  }

  /// <summary>
  /// Multiple selection is offered only for the first kind, where LoadFiles turns several files
  /// into stamp tiles; loading runs inside Run, so a bad file shows a message.
  /// </summary>
  void Browse() {
    using (var dialog = new OpenFileDialog {
      Multiselect = kind.SelectedIndex == 0,
      Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|Todos os arquivos|*.*"
    }) {
      if (dialog.ShowDialog(this) == DialogResult.OK) Run(delegate { LoadFiles(dialog.FileNames); });
    }
  }

  /// <summary>
  /// Clipboard.GetImage is tried first; when it returns nothing, the raw data object goes to
  /// ImportData so copied files still load, or a message is shown.
  /// </summary>
  void Paste() {
    Run(delegate {
      using (var image = Clipboard.GetImage()) {
        if (image != null) { LoadImage(image, "imagem-colada"); return; }
      }
      ImportData(Clipboard.GetDataObject());
    });
  }

  /// <summary>
  /// When property 0x0112 exists, its first two bytes are read as a UInt16 that indexes the flip
  /// table, e.g. 6 gives Rotate90FlipNone; 0 and values from 9 up leave the image as it is.
  /// </summary>
  static void OrientImage(Image image) {
    if (!image.PropertyIdList.Contains(0x0112)) return;
    var value = BitConverter.ToUInt16(image.GetPropertyItem(0x0112).Value, 0);
    var flips = new[] {
      RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
      RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
      RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
    if (value >= 1 && value < flips.Length) image.RotateFlip(flips[value]);
  }

  /// <summary>
  /// A single file, or any kind other than the first, loads only files[0]. Otherwise each image is
  /// oriented and read as stamps, with splitSheet deciding whether a sheet is split. Both the file
  /// count and the running tile count are checked against StampSheet.Limit, the tile count after
  /// every file, so an overflow throws before any tile is installed.
  /// </summary>
  void LoadFiles(string[] files) {
    if (files.Length == 1 || kind.SelectedIndex != 0) { LoadFile(files[0]); return; }
    if (files.Length > StampSheet.Limit) throw new InvalidOperationException("Selecione até 30 imagens.");
    var tiles = new List<StampTile>();
    foreach (var file in files) {
      using (var image = Image.FromFile(file)) {
        OrientImage(image);
        tiles.AddRange(ReadStampImage(image, Path.GetFileNameWithoutExtension(file), splitSheet.Checked));
      }
      if (tiles.Count > StampSheet.Limit)
        throw new InvalidOperationException("O conjunto ultrapassa 30 desenhos. Importe menos imagens.");
    }
    InstallStampTiles(tiles);
  }

  /// <summary>
  /// Orientation is corrected before LoadImage samples the image, and the file image is disposed
  /// afterwards.
  /// </summary>
  void LoadFile(string path) {
    using (var image = Image.FromFile(path)) {
      OrientImage(image);
      LoadImage(image, Path.GetFileNameWithoutExtension(path));
    }
  }

  /// <summary>
  /// Draws a 450×450 sample. In ModularMode it is a pink disk with two violet ovals and a blue
  /// oval, loaded with its colors. Otherwise it is a five-lobed outline around (225,225) whose
  /// radius swings between 104 and 164, plus a 74-pixel circle at its center.
  /// </summary>
  void Demo() {
    using (var bitmap = new Bitmap(450, 450)) {
      using (var g = Graphics.FromImage(bitmap))
        using (var pen = new Pen(Color.Black, 12)) {
        g.Clear(Color.White); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (kind.SelectedIndex == ModularMode) {
          g.FillEllipse(Brushes.Pink, 65, 65, 320, 320);
          g.FillEllipse(Brushes.MediumSlateBlue, 119, 124, 99, 111);
          g.FillEllipse(Brushes.MediumSlateBlue, 232, 124, 99, 111);
          g.FillEllipse(Brushes.DodgerBlue, 146, 239, 158, 80);
          LoadImage(bitmap, "exemplo-colorido");
          return;
        }
        var flower = new PointF[360];
        for (var i = 0; i < flower.Length; i++) {
          // At angle 0 the cosine term is cos(π/2) = 0, so r = 134 and the first point is (359,
          // 225).
          var angle = i * Math.PI / 180; var r = 134 + 30 * Math.Cos(5 * angle + Math.PI / 2);
          flower[i] = new PointF((float)(225 + r * Math.Cos(angle)), (float)(225 + r * Math.Sin(angle)));
        }
        g.DrawPolygon(pen, flower); g.DrawEllipse(pen, 188, 188, 74, 74);
        LoadImage(bitmap, "flor");
      }
    }
  }

  /// <summary>
  /// In the first kind with splitting on, a sheet yielding more than one stamp is installed as
  /// tiles and nothing else runs; a single stamp falls through to normal loading.
  /// </summary>
  void LoadImage(Image source, string name) {
    if (kind.SelectedIndex == 0 && splitSheet.Checked) {
      var stamps = ReadStampImage(source, name, true);
      if (stamps.Count > 1) { InstallStampTiles(stamps); return; }
    }
    // Leaving a stamp batch discards its tiles and empties history, with historyIndex -1, before
    // the first CommitHistory; CommitHistory is called again after UpdateMask, bracketing the
    // load.
    if (StampBatch) { ClearStampTiles(); history.Clear(); historyIndex = -1; }
    CommitHistory();
    // Only a title still at the default "<kind> sem título" is replaced by the image name.
    if (activeProject != null && projectTitle.Text == ProjectLibrary.Kinds[activeProject.Kind] + " sem título") projectTitle.Text = name;
    pixels = SampleImage(source, kind.SelectedIndex == ModularMode, out imageW, out imageH, out imageColors);
    edits = new sbyte[pixels.Length];
    projectName = name;
    // While loading is true UpdateMask returns at once, so setting these controls cannot rebuild
    // the mask halfway; it is rebuilt once below.
    loading = true;
    if (!presetApplied) {
      // Foreground is the area inside the 14-pixel border on each side, e.g. a 448×336 sample
      // gives 420×308 = 129,360 pixels; when a preset was applied, its settings are kept.
      var foreground = (imageW - 28) * (imageH - 28);
      threshold.Value = PhotoConversion.Threshold(PhotoConversion.Histogram(pixels, imageW, imageH, 14), foreground);
      invert.Checked = false; weight.Value = 0; smooth.Value = 1; dust.Value = 5;
    }
    loading = false;
    cuts.Clear(); started = false; queued = false; liveTimer.Stop();
    solids.Clear(); meshes.Clear();
    SetParts(0);
    UpdateMask();
    CommitHistory();
    Say(name + " · imagem carregada. Ajuste o contorno e gere o modelo.");
  }

  /// <summary>
  /// Scales the longer side to 420 pixels, enlarging small images too, keeps the aspect ratio and
  /// draws the result at (14,14) on a white canvas, e.g. 1000×500 becomes 420×210 on a 448×238
  /// canvas. Sides are at least 1, so very thin images still give a row or column. RGB triples are
  /// kept only when keepColors is set.
  /// </summary>
  static byte[] SampleImage(Image source, bool keepColors, out int imageW, out int imageH, out byte[] imageColors) {
    var scale = 420.0 / Math.Max(source.Width, source.Height);
    var w = Math.Max(1, (int)Math.Round(source.Width * scale)); var h = Math.Max(1, (int)Math.Round(source.Height * scale));
    imageW = w + 28; imageH = h + 28;
    var gray = new byte[imageW * imageH];
    imageColors = keepColors ? new byte[gray.Length * 3] : null;
    using (var canvas = new Bitmap(imageW, imageH))
      using (var g = Graphics.FromImage(canvas)) {
      g.Clear(Color.White);
      g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
      g.DrawImage(source, new Rectangle(14, 14, w, h));
      for (var y = 0; y < imageH; y++) for (var x = 0; x < imageW; x++) {
        var c = canvas.GetPixel(x, y);
        if (imageColors != null) {
          var i = (y * imageW + x) * 3;
          imageColors[i] = c.R; imageColors[i + 1] = c.G; imageColors[i + 2] = c.B;
        }
        // Integer luma, e.g. pure red 255 gives 299·255/1000 = 76.
        gray[y * imageW + x] = (byte)((299 * c.R + 587 * c.G + 114 * c.B) / 1000);
      }
    }
    return gray;
  }

  void UpdateMask() {
    if (loading || pixels == null) return;
    // In ModularMode with colors, current becomes a new Mask of the image size and the view shows
    // the colors; threshold, edits and caption are not applied.
    if (kind.SelectedIndex == ModularMode && imageColors != null) {
      current = new Mask(imageW, imageH);
      artwork.ShowColors(imageW, imageH, imageColors);
      MarkDirty2D();
      return;
    }
    // The chosen converter thresholds the grayscale, then every nonzero edit overrides it, +1 on
    // and -1 off. The caption is stamped after the edits, so erasing with the brush cannot remove
    // text.
    var mask = ReadImageConverter()(pixels, imageW, imageH, threshold.Value);
    for (var i = 0; i < edits.Length; i++) if (edits[i] != 0) mask.Data[i] = edits[i] > 0;
    AddCaption(mask);
    current = mask;
    artwork.RefreshMask(current, (double)lineCurve.Value);
    MarkDirty2D();
  }


  /// <summary>
  /// With no image but some caption text, a blank white 352×352 page is created so text alone can
  /// form a mask; Stop then Start restarts the timer's interval on every call.
  /// </summary>
  void QueueText() {
    if (pixels == null && caption.Text.Trim().Length > 0) {
      imageW = imageH = 352;
      pixels = Enumerable.Repeat((byte)255, imageW * imageH).ToArray();
      edits = new sbyte[pixels.Length];
    }
    textTimer.Stop(); textTimer.Start();
  }

  /// <summary>
  /// The text is laid out at size 100 in a generic sans-serif path, then scaled uniformly to the
  /// smaller of two fits: 85% of the mask width, or textSize percent of its height. E.g. 300×100
  /// bounds on a 448-square mask at 30 give min(1.27, 1.34) = 1.27. The text is centered at the
  /// middle of the mask, shifted by textX and textY percent. Pixels with red below 170 are set on,
  /// so the caption only adds pixels.
  /// </summary>
  void AddCaption(Mask mask) {
    var text = caption.Text.Trim();
    if (text.Length == 0) return;
    using (var bitmap = new Bitmap(mask.W, mask.H))
      using (var g = Graphics.FromImage(bitmap))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
      g.Clear(Color.White); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      path.AddString(text, FontFamily.GenericSansSerif, 1, 100, new PointF(0, 0), StringFormat.GenericTypographic);
      var b = path.GetBounds(); if (b.Width <= 0 || b.Height <= 0) return;
      var scale = (float)Math.Min(mask.W * .85 / b.Width, mask.H * (double)textSize.Value / 100 / b.Height);
      var cx = (float)(mask.W * (.5 + (double)textX.Value / 100)); var cy = (float)(mask.H * (.5 + (double)textY.Value / 100));
      using (var m = new System.Drawing.Drawing2D.Matrix(scale, 0, 0, scale, cx - (b.Left + b.Width / 2) * scale, cy - (b.Top + b.Height / 2) * scale))
        path.Transform(m);
      g.FillPath(Brushes.Black, path);
      for (var y = 0; y < mask.H; y++) for (var x = 0; x < mask.W; x++) if (bitmap.GetPixel(x, y).R < 170) mask.Data[y * mask.W + x] = true;
    }
  }

  /// <summary>
  /// Writes +1 or -1 over a disc of the brush radius, e.g. radius 2 covers 13 pixels. The outer
  /// one-pixel frame is skipped, and so is any pixel outside a selection of matching size. The mask
  /// is not rebuilt here; brushTimer is started and history is scheduled instead.
  /// </summary>
  void PaintMask(int x, int y, bool on) {
    var r = artwork.BrushRadius;
    var selection = artwork.SelectionPixels;
    if (selection != null && selection.Length != edits.Length) selection = null;
    for (var dy = -r; dy <= r; dy++) for (var dx = -r; dx <= r; dx++) {
      var px = x + dx; var py = y + dy;
      if (px <= 0 || py <= 0 || px >= imageW - 1 || py >= imageH - 1 || dx * dx + dy * dy > r * r || (selection != null && !selection[py * imageW + px])) continue;
      edits[py * imageW + px] = (sbyte)(on ? 1 : -1);
    }
    brushTimer.Start();
    ScheduleHistory();
  }

  /// <summary>
  /// Uses the same override rule as PaintMask for a whole region and ignores a region of a
  /// different size; the brush timer is stopped and the mask is rebuilt at once, with history
  /// committed before and after.
  /// </summary>
  void ApplyRegion(bool[] region, bool on) {
    if (edits == null || region == null || region.Length != edits.Length) return;
    CommitHistory();
    for (var i = 0; i < region.Length; i++) {
      if (!region[i]) continue;
      // Flat index to coordinates, e.g. imageW 448 and i 900 give x 4, y 2.
      var x = i % imageW; var y = i / imageW;
      if (x > 0 && y > 0 && x < imageW - 1 && y < imageH - 1) edits[i] = (sbyte)(on ? 1 : -1);
    }
    brushTimer.Stop(); UpdateMask(); CommitHistory();
    Say(on ? "Área selecionada construída." : "Área selecionada apagada.");
  }


  /// <summary>
  /// Runs in two passes, both skipping the outer frame. The first erases clear pixels that are on
  /// in current; the second forces every ink pixel on, so where the two overlap, ink wins.
  /// FlushEditor is called before the first CommitHistory.
  /// </summary>
  void ReplaceRegion(bool[] clear, bool[] ink) {
    if (edits == null || current == null || ink == null || ink.Length != edits.Length || (clear != null && clear.Length != edits.Length)) return;
    FlushEditor(); CommitHistory();
    for (var i = 0; i < ink.Length; i++) {
      var x = i % imageW; var y = i / imageW;
      if (x <= 0 || y <= 0 || x >= imageW - 1 || y >= imageH - 1) continue;
      // Only pixels currently on get -1; clear pixels that are already off keep their existing
      // edit value.
      if (clear != null && clear[i] && current.Data[i]) edits[i] = -1;
    }
    for (var i = 0; i < ink.Length; i++) {
      var x = i % imageW; var y = i / imageW;
      if (x > 0 && y > 0 && x < imageW - 1 && y < imageH - 1 && ink[i]) edits[i] = 1;
    }
    UpdateMask(); CommitHistory();
  }
}
}
