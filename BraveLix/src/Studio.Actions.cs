/*
 * Manages batch stamp editing. A sheet image is split into padded tiles, and each tile keeps its
 * own pixels, edit overrides, control settings and cached mesh. The single shared editor is
 * swapped between tiles: SaveStampEditor writes the editor back into the tile at stampEditor, and
 * LoadStampEditor pulls a tile into the editor and controls. Callers save before any switch or
 * serialisation. The rest of the file is event and button handlers that forward to the artwork
 * canvas, lettering canvas, 3D viewer, history, or the MarkDirty / UpdateMask / FitWorkspace
 * refreshers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Media.Media3D;

namespace BraveLix
{
    internal sealed partial class Studio : Form
    {
        void OpenBambu()
        {
            Run(delegate
            {
                // In batch mode slicing goes through BambuSliceAsync instead. Otherwise pieces are
                // exported before FindBambu is checked, so the export runs even when the launch is
                // abandoned.
                if (StampBatch) { BambuSliceAsync(); return; }
                var exported = BambuPieces();
                if (!FindBambu()) return;
                // The "N" GUID format is 32 hex digits without hyphens, so each launch writes its
                // parts into a fresh temp folder instead of reusing one.
                string root = Path.Combine(Path.GetTempPath(), "BraveLix", "Bambu-" + Guid.NewGuid().ToString("N"));
                LaunchBambu(bambuPath, BambuSlice.WriteParts(root, exported, (double)angle.Value));
                Say(exported.Count + " peça(s) encaminhadas ao Bambu Studio. Confira a posição na mesa antes de fatiar.");
            });
        }

        /// <summary>
        /// Batch mode needs kind 0 and at least two tiles. A single tile is edited as an ordinary
        /// image and gets none of the overview or focus behaviour.
        /// </summary>
        bool StampBatch { get { return kind.SelectedIndex == 0 && stampTiles.Count > 1; } }

        List<StampTile> ReadStampImage(Image image, string name, bool detect)
        {
            int w, h; byte[] raw;
            // The sampled source holds one byte per pixel, indexed row * w + column, which the
            // crop arithmetic below relies on.
            var source = SampleImage(image, false, out w, out h, out raw);
            var settings = CaptureControls();
            // With detect off, rects is empty, so the whole image becomes one tile.
            var rects = detect ? StampSheet.Find(source, w, h) : new Rectangle[0];
            if (rects.Length > StampSheet.Limit) throw new InvalidOperationException("A folha tem mais de 30 desenhos. Divida a imagem em folhas menores.");
            // The single-tile case stores the captured settings dictionary itself, while detected
            // tiles each get their own copy below.
            if (rects.Length == 0) return new List<StampTile> { new StampTile { Name = name, Width = w, Height = h, Pixels = source, Edits = new sbyte[source.Length], Settings = settings } };
            var tiles = new List<StampTile>();
            int index = 0;
            foreach (var r in rects)
            {
                // Every crop gets a 14-pixel margin on all sides filled with 255. For example, a
                // 100x60 rect becomes a 128x88 tile.
                const int border = 14;
                int tw = r.Width + border * 2, th = r.Height + border * 2;
                var crop = Enumerable.Repeat((byte)255, tw * th).ToArray();
                // Each row of the rect is copied into the crop, shifted down and right by the
                // border.
                for (int y = 0; y < r.Height; y++) Array.Copy(source, (r.Top + y) * w + r.Left, crop, (y + border) * tw + border, r.Width);
                // Tiles are numbered from 01 in detection order, e.g. "sheet-01", "sheet-02". A
                // new Dictionary gives each tile independent settings so later per-tile edits do
                // not leak between them.
                tiles.Add(new StampTile { Name = name + "-" + (++index).ToString("00"), Width = tw, Height = th, Pixels = crop, Edits = new sbyte[crop.Length], Settings = new Dictionary<string, object>(settings) });
            }
            return tiles;
        }

        /// <summary>
        /// Replaces any existing tiles and model. Indexing tiles[0] means the list must not be
        /// empty.
        /// </summary>
        void InstallStampTiles(List<StampTile> tiles)
        {
            ClearStampTiles();
            ResetGeneratedModel();
            stampTiles.AddRange(tiles);
            // The title is renamed after the first tile only while it still reads as the default
            // untitled stamp project, so a user-chosen title is kept.
            if (activeProject != null && projectTitle.Text == ProjectLibrary.Kinds[0] + " sem título") projectTitle.Text = tiles[0].Name;
            // Loading tile 0 first makes stampEditor valid before ShowStampOverview saves the
            // editor back. The overview call does nothing unless batch mode holds.
            LoadStampEditor(0);
            ShowStampOverview();
            ScheduleProjectSave();
            Say(stampTiles.Count + " desenhos carregados. Clique em um desenho para editar.");
        }

        void ClearStampTiles()
        {
            stampTiles.Clear();
            // Both indexes at -1 mean no tile is focused or loaded, so SaveStampEditor becomes a
            // no-op until a tile is loaded.
            stampFocus = stampEditor = -1;
            stampMosaic.ShowTiles(new Mask[0]);
            RefreshStampChrome();
        }

        void RefreshStampChrome()
        {
            // There are three states: not batch, overview (batch with no focused tile), and
            // focused (batch with a tile). Every optional control is null-checked, so the method
            // tolerates controls that are not assigned.
            bool overview = StampBatch && stampFocus < 0, lettering = kind.SelectedIndex == LetteringMode, hasFocus = StampBatch && stampFocus >= 0;
            stampMosaic.Visible = overview;
            if (overview) stampMosaic.BringToFront();
            if (!lettering) artwork.Visible = !overview;
            if (showMosaic != null) showMosaic.Visible = hasFocus;
            if (applyStampSettings != null) applyStampSettings.Visible = hasFocus;
            if (stampActionRow != null) stampActionRow.Height = hasFocus ? 42f : 0f;
            // The editor row collapses to zero in overview. Otherwise it takes the tab row height,
            // or 223 when there are no tabs.
            if (stampEditorRow != null) stampEditorRow.Height = overview ? 0f : editorTabs != null ? editorTabs.RowHeight : 223f;
            // In focused mode the hint shows a 1-based position, e.g. stampFocus 2 of 5 tiles
            // reads "Carimbo 3 de 5".
            if (stampEditorHint != null && kind.SelectedIndex == 0) stampEditorHint.Text = !StampBatch ? "O traço escuro vira o relevo ou define o contorno." : overview ? "Clique em um desenho para editar seu carimbo." : "Carimbo " + (stampFocus + 1) + " de " + stampTiles.Count + " · " + stampTiles[stampFocus].Name;
            if (stampGizmoTool != null) stampGizmoTool.Visible = !StampBatch;
            if (stampFocusControls != null) foreach (var control in stampFocusControls) control.Enabled = !overview;
            if (openBambuButton != null) openBambuButton.Visible = !StampBatch;
            if (sliceBambuButton != null) sliceBambuButton.Text = StampBatch ? "Fatiar · uma placa por carimbo" : "Fatiar todas para P1S";
            FitWorkspace();
        }

        void SaveStampEditor()
        {
            // Does nothing when no tile is loaded or the index is stale after tiles were removed.
            if (stampEditor < 0 || stampEditor >= stampTiles.Count) return;
            var tile = stampTiles[stampEditor];
            var next = CaptureControls();
            // Dictionary SequenceEqual compares key/value pairs in enumeration order. Any
            // difference in settings or edits drops the cached Mesh and Solid so the tile's 3D
            // model is rebuilt.
            if (!tile.Settings.SequenceEqual(next) || !tile.Edits.SequenceEqual(edits)) { tile.Mesh = null; tile.Solid = null; }
            tile.Settings = next;
            // The edit array is cloned so further painting in the editor does not alter the stored
            // tile until the next save.
            tile.Edits = (sbyte[])edits.Clone();
        }

        void LoadStampEditor(int index)
        {
            var tile = stampTiles[index];
            stampEditor = index;
            RestoreControls(tile.Settings);
            // Timers are stopped so pending text, brush or live updates from the previous tile do
            // not run against the newly loaded one.
            textTimer.Stop(); brushTimer.Stop(); liveTimer.Stop();
            // Pixels are shared with the tile, while edits are cloned. imageColors is cleared
            // because tiles carry only single-channel pixels.
            pixels = tile.Pixels; imageW = tile.Width; imageH = tile.Height; edits = (sbyte[])tile.Edits.Clone(); imageColors = null; projectName = tile.Name;
            // History is emptied and seeded with one commit of the loaded state, so undo cannot
            // step back into another tile. liveTimer is stopped again so it is not left running
            // after UpdateMask.
            UpdateMask(); liveTimer.Stop(); history.Clear(); historyIndex = -1; CommitHistory();
        }

        void FocusStamp(int index)
        {
            if (!StampBatch || generating || index < 0 || index >= stampTiles.Count) return;
            // The current tile is flushed and saved before switching. The dirty flag is captured
            // because restoring another tile's controls is not a user change.
            FlushEditor(); SaveStampEditor(); stampFocus = index; bool wasDirty = dirty;
            if (stampEditor != index) LoadStampEditor(index);
            // Parts entry 0 is the overview, so tile i maps to entry i + 1, clamped to the last
            // item. The adjusting flag brackets the change so it is not treated as a user
            // selection.
            dirty = wasDirty; if (kind.SelectedIndex == 0) { adjusting = true; parts.SelectedIndex = Math.Min(index + 1, parts.Items.Count - 1); adjusting = false; }
            RefreshStampChrome(); RefreshView(); viewer.ResetView(); Say("Carimbo " + (index + 1) + " de " + stampTiles.Count + " · " + stampTiles[index].Name);
        }

        void ShowStampOverview()
        {
            if (!StampBatch || generating) return;
            FlushEditor(); SaveStampEditor(); stampFocus = -1;
            // StampMask reads threshold and other values from the live controls. Each tile's
            // settings are therefore applied in turn to build its mask, and the finally block puts
            // the editor's own settings back even if a mask fails.
            var backup = CaptureControls(); var masks = new List<Mask>();
            try { foreach (var tile in stampTiles) { RestoreControls(tile.Settings); masks.Add(StampMask(tile)); } }
            finally { RestoreControls(backup); }
            stampMosaic.ShowTiles(masks); adjusting = true; parts.SelectedIndex = 0; adjusting = false;
            RefreshStampChrome(); RefreshView(); viewer.ResetView();
        }

        Mask StampMask(StampTile tile)
        {
            // Edits act as per-pixel overrides on the thresholded mask: positive forces a pixel
            // on, negative forces it off, and zero keeps the converted value.
            var mask = ReadImageConverter()(tile.Pixels, tile.Width, tile.Height, threshold.Value);
            for (int i = 0; i < tile.Edits.Length; i++) if (tile.Edits[i] != 0) mask.Data[i] = tile.Edits[i] > 0;
            AddCaption(mask);
            return mask;
        }

        void ApplyStampSettings()
        {
            if (!StampBatch || stampFocus < 0 || generating) return;
            // The focused tile is saved first, so its settings reflect the latest control values
            // before being copied.
            FlushEditor(); SaveStampEditor(); var shared = stampTiles[stampFocus].Settings; object sourceValue;
            foreach (var tile in stampTiles) if (!ReferenceEquals(tile, stampTiles[stampFocus]))
            {
                bool changed = false;
                foreach (var item in shared)
                {
                    // The "modelo" and "texto" keys stay per tile. Keys that exist only on a
                    // target tile are left untouched.
                    if (item.Key == "modelo" || item.Key == "texto") continue;
                    // Equals compares the boxed values, so only real differences mark a tile as
                    // changed.
                    if (!tile.Settings.TryGetValue(item.Key, out sourceValue) || !Equals(sourceValue, item.Value)) { tile.Settings[item.Key] = item.Value; changed = true; }
                }
                // Only tiles whose settings changed lose their cached mesh, so unchanged tiles are
                // not regenerated.
                if (changed) { tile.Mesh = null; tile.Solid = null; }
            }
            dirty = true; revision++; ScheduleProjectSave();
            Say("Ajustes aplicados aos " + stampTiles.Count + " carimbos. Cada imagem e seus retoques foram preservados.");
            // The mosaic is regenerated only once a generation has been started before.
            if (started) GenerateStampMosaic(true);
        }

        static Mesh StampPlacement(Mesh raw, ModelPose pose, double angle)
        {
            // With no rotation, identity scale and zero shift, the input mesh instance is returned
            // unchanged rather than copied.
            if (angle == 0 && pose.Scale == ModelPose.Identity.Scale && pose.Shift == default(System.Windows.Media.Media3D.Vector3D)) return raw;
            // HandleTop and BaseTop are scaled by the Z factor but not shifted. The Z shift is
            // kept separately in RegionOffsetZ.
            var mesh = new Mesh { Name = raw.Name, HandleTop = raw.HandleTop * pose.Scale.Z, BaseTop = raw.BaseTop * pose.Scale.Z, RegionOffsetZ = pose.Shift.Z, FlatCaps = raw.FlatCaps };
            double radians = angle * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians); double x, y;
            // Vertices are scaled, then shifted, then rotated about the Z axis through the origin,
            // so the XY shift is rotated too. For example, at 90° with identity pose, (1, 0)
            // becomes (0, 1).
            foreach (var v in raw.Vertices) { x = v.X * pose.Scale.X + pose.Shift.X; y = v.Y * pose.Scale.Y + pose.Shift.Y; mesh.Vertices.Add(new Vertex(x * cos - y * sin, x * sin + y * cos, v.Z * pose.Scale.Z + pose.Shift.Z)); }
            double nx, ny, nz, len;
            // Normals are divided by the scale (the inverse transpose of a diagonal scale) and
            // then renormalised. The 1e-9 floor avoids division by zero before the same Z rotation
            // is applied.
            foreach (var v in raw.Normals) { nx = v.X / pose.Scale.X; ny = v.Y / pose.Scale.Y; nz = v.Z / pose.Scale.Z; len = Math.Max(1e-9, Math.Sqrt(nx * nx + ny * ny + nz * nz)); mesh.Normals.Add(new Vertex((nx * cos - ny * sin) / len, (nx * sin + ny * cos) / len, nz / len)); }
            // Triangle indices are copied as-is because the transform keeps vertex order and
            // count.
            mesh.Indices.AddRange(raw.Indices); return mesh;
        }

        private StampTileDocument[] SaveStampTiles()
        {
            // Returns null outside batch mode. The editor is saved first so the focused tile's
            // latest edits are serialised.
            if (!StampBatch) return null;
            SaveStampEditor();
            // Edits are omitted when all are zero. The sbyte-to-byte cast keeps the bit pattern
            // (-1 becomes 255), which RestoreStampTiles reverses. Settings are stored by
            // reference, not copied.
            return stampTiles.Select(tile => new StampTileDocument
            {
                Name = tile.Name, Width = tile.Width, Height = tile.Height,
                Pixels = Convert.ToBase64String(tile.Pixels),
                Edits = tile.Edits.Any(e => e != 0) ? Convert.ToBase64String(Array.ConvertAll(tile.Edits, x => (byte)x)) : null,
                Settings = tile.Settings
            }).ToArray();
        }

        void RestoreStampTiles(ProjectDocument doc)
        {
            // Tiles are cleared first, so a document that is not a batch leaves the studio with no
            // tiles.
            ClearStampTiles();
            // Only kind 0 documents with two or more tiles restore as a batch, matching the
            // StampBatch rule.
            if (doc.Kind != 0 || doc.StampTiles == null || doc.StampTiles.Length < 2) return;
            if (doc.StampTiles.Length > StampSheet.Limit) throw new InvalidOperationException("O mosaico salvo excede 30 imagens.");
            foreach (var stored in doc.StampTiles)
            {
                // Each tile must be 28 to 448 pixels on both sides and carry settings, otherwise
                // the whole restore throws.
                if (stored.Width < 28 || stored.Height < 28 || stored.Width > 448 || stored.Height > 448 || stored.Settings == null) throw new InvalidOperationException("O mosaico salvo é inválido.");
                var raw = Convert.FromBase64String(stored.Pixels);
                // A missing edit array becomes all zeros, i.e. no overrides.
                var drawing = stored.Edits == null ? new byte[raw.Length] : Convert.FromBase64String(stored.Edits);
                // Pixels must be exactly one byte per pixel, and edits must match that length.
                // Base64 decoding above throws FormatException on malformed text.
                if (raw.Length != stored.Width * stored.Height || drawing.Length != raw.Length) throw new InvalidOperationException("O mosaico salvo é inválido.");
                stampTiles.Add(new StampTile { Name = stored.Name, Width = stored.Width, Height = stored.Height, Pixels = raw, Edits = Array.ConvertAll(drawing, x => (sbyte)x), Settings = stored.Settings });
            }
            // Tile 0 is loaded into the editor before the overview so that the overview's save has
            // a valid tile.
            LoadStampEditor(0); ShowStampOverview();
        }

        void MaximizeOnLoad(object s, EventArgs e)
        {
            // Only maximises when the form was set to open centred.
            if (StartPosition == FormStartPosition.CenterScreen) WindowState = FormWindowState.Maximized;
        }

        void SaveProjectNow()
        {
            Run(delegate
            {
                // Pending editor input is flushed so the saved project includes it.
                FlushEditor();
                SaveActiveProject(true);
                Say("Projeto salvo.");
            });
        }

        void UndoClick(object s, EventArgs e)
        {
            MoveHistory(-1);
        }

        void RedoClick(object s, EventArgs e)
        {
            MoveHistory(1);
        }

        void BrowseImage()
        {
            if (CanEditImage) Browse();
        }

        void WorkspaceResized(object s, EventArgs e)
        {
            FitWorkspace();
        }

        void DemoClick(object s, EventArgs e)
        {
            Demo();
        }

        void WorkspaceLayoutChanged(object s, EventArgs e)
        {
            FitWorkspace();
        }

        static Control CreateSeparator()
        {
            // A 60x1 panel in the theme border colour acts as a thin horizontal divider.
            return new System.Windows.Forms.Panel
            {
                Width = 60,
                Height = 1,
                BackColor = StarTheme.Border,
                Margin = new Padding(2, 6, 2, 6)
            };
        }

        void ApplySelectionOn()
        {
            artwork.ApplySelection(true);
        }

        void ApplySelectionOff()
        {
            artwork.ApplySelection(false);
        }

        void FlipSelectionHorizontal()
        {
            artwork.FlipSelection(true);
        }

        void FlipSelectionVertical()
        {
            artwork.FlipSelection(false);
        }

        void RotateSelectionLeft()
        {
            artwork.RotateSelection(false);
        }

        void RotateSelectionRight()
        {
            artwork.RotateSelection(true);
        }

        void ShrinkSelection()
        {
            artwork.ScaleSelection(0.9);
        }

        void GrowSelection()
        {
            // The factor 1.111… is 1 / 0.9, so one grow exactly reverses one shrink.
            artwork.ScaleSelection(1.1111111111111112);
        }

        void RemoveImageClick(object s, EventArgs e)
        {
            RemoveImage();
        }

        IZoomable ZoomTarget()
        {
            // Zoom goes to the lettering canvas while it is visible, otherwise to the artwork.
            return letteringCanvas.Visible ? (IZoomable)letteringCanvas : artwork;
        }

        void FillSampleName()
        {
            signName.Text = "Sofia";
            signInitial.Text = "S";
        }

        void UndoLastPaint()
        {
            // Does nothing on an empty paint list. The history commits before and after make the
            // removal a single undo step.
            var paints = SignPaint.Parse(signPaintSetting.Text);
            if (paints.Count == 0) return;
            CommitHistory();
            paints.RemoveAt(paints.Count - 1);
            signPaintSetting.Text = SignPaint.Format(paints);
            CommitHistory();
        }

        void ClearPaint()
        {
            // Skipped when there is nothing to clear, so no empty history step is recorded.
            if (signPaintSetting.TextLength == 0) return;
            CommitHistory();
            signPaintSetting.Text = "";
            CommitHistory();
        }

        void PaintToolChanged(object s, EventArgs e)
        {
            letteringCanvas.Tool = signPaintTool.SelectedIndex;
            letteringCanvas.Invalidate();
        }

        void PaletteColorChanged()
        {
            letteringCanvas.PaintColor = signPalette.Selected;
        }

        void AddPaintArea(System.Drawing.PointF[] polygon)
        {
            // Commits around the change so the new painted polygon can be undone as one step.
            CommitHistory();
            var paints = SignPaint.Parse(signPaintSetting.Text);
            paints.Add(new SignPaint { Polygon = polygon, Color = signPalette.Selected });
            signPaintSetting.Text = SignPaint.Format(paints);
            CommitHistory();
            Say("Área pintada. Clique em Aplicar para atualizar o modelo 3D.");
        }

        void ApplyPartColor(int part)
        {
            CommitHistory();
            string hex = SignPaint.ColorText(signPalette.Selected);
            // Part 0 is the initial, part 1 is the name, and part n ≥ 2 is sign object n - 2. An
            // out-of-range object index changes nothing, although history is still committed.
            if (part == 0) initialColorSetting.Text = hex;
            else if (part == 1) nameColorSetting.Text = hex;
            else
            {
                var objects = SignObject.Parse(signObjectsSetting.Text);
                int index = part - 2;
                if (index < objects.Count) { objects[index].Color = signPalette.Selected; signObjectsSetting.Text = SignObject.Format(objects); }
            }
            CommitHistory();
        }

        void ObjectSizeChanged(object s, EventArgs e)
        {
            // Ignored while loading, while the size spinner is being synced, or when the selected
            // part is the initial or name rather than an object.
            if (loading || syncingObjectSize || letteringCanvas.SelectedPart < 2) return;
            var objects = SignObject.Parse(signObjectsSetting.Text); int index = letteringCanvas.SelectedPart - 2;
            if (index >= objects.Count) return;
            objects[index].Size = (double)signObjectSize.Value; signObjectsSetting.Text = SignObject.Format(objects);
            // Schedules history instead of committing at once, unlike the paint and colour
            // actions.
            ScheduleHistory();
        }

        void Uniform2DChanged(object s, EventArgs e)
        {
            letteringCanvas.Uniform = uniform2D.Checked;
        }

        void EditorTabsChanged(object s, EventArgs e)
        {
            FitWorkspace();
        }

        void ResetHandleJoin()
        {
            handleJoin.Value = 100;
        }

        void CenterDrawing()
        {
            offsetX.Value = 0; offsetY.Value = 0;
            Say("Desenho centralizado na base.");
        }

        void CenterEjector()
        {
            ejectX.Value = 0; ejectY.Value = 0;
        }

        void FitEjectorStem()
        {
            // The stem fills the space left by base plus detail, minus the ejector body and, for
            // styles other than 0, the grip height. For example, base 5, detail 3, body 2, grip 1,
            // style 1 gives 5.
            SetRange(ejectStemHeight, (double)(baseHeight.Value + detail.Value - ejectBody.Value - (ejectStyle.SelectedIndex == 0 ? 0 : ejectGripHeight.Value)));
        }

        void ShowEjector()
        {
            int index = meshes.FindIndex(mesh => mesh.Name.StartsWith("ejetor"));
            // Parts entry 0 is the overview, so mesh i is selected as entry i + 1. Nothing happens
            // when no mesh name starts with "ejetor".
            if (index >= 0) { parts.SelectedIndex = index + 1; viewer.ViewMarkingFace(); }
        }

        void UpdateMoldControls()
        {
            moldDraft.Enabled = moldProfile.SelectedIndex == MoldOptions.Draft;
            moldWickDiameter.Enabled = moldWickX.Enabled = moldWickY.Enabled = moldWick.Checked;
            // Gap and cover apply only to mould type 1.
            moldGap.Enabled = moldCover.Enabled = moldType.SelectedIndex == 1;
        }

        void MoldValueChanged(object s, EventArgs e)
        {
            MarkDirty();
        }

        void LinkDesignSize(NumericUpDown source, NumericUpDown target, bool isWidth)
        {
            source.ValueChanged += delegate
            {
                // syncingDesign blocks re-entry, because setting the target spinner fires its own
                // linked handler.
                if (loading || syncingDesign) return;
                syncingDesign = true;
                try
                {
                    // With keep-ratio on, the ratio is length / width. A width change sets length
                    // = width × ratio, and a length change sets width = length / ratio. For
                    // example, ratio 1.5 and width 40 give length 60. With it off, the ratio is
                    // recomputed, with width floored at 0.1.
                    if (designKeep.Checked) SetRange(target, (double)source.Value * (isWidth ? designRatio : 1 / designRatio));
                    else designRatio = (double)designLengthMm.Value / Math.Max(0.1, (double)designWidthMm.Value);
                    // Any manual size edit switches automatic sizing off.
                    designAuto.Checked = false;
                }
                finally { syncingDesign = false; }
                MarkDirty();
            };
        }

        void DesignKeepChanged(object s, EventArgs e)
        {
            // Captures the current length-to-width ratio when keep-ratio is toggled, using the
            // same 0.1 width floor.
            designRatio = (double)designLengthMm.Value / Math.Max(0.1, (double)designWidthMm.Value);
        }

        void DesignAutoChanged(object s, EventArgs e)
        {
            if (!syncingDesign && !loading) MarkDirty();
        }

        void ChooseInitialColor()
        {
            ChooseLetteringColor(initialColorSetting, DefaultInitialColor);
        }

        void ChooseNameColor()
        {
            ChooseLetteringColor(nameColorSetting, DefaultNameColor);
        }

        void LowerName()
        {
            // Moves the name one unit down along Z.
            MoveName(new Vector3D(0, 0, -1));
        }

        void RaiseName()
        {
            MoveName(new Vector3D(0, 0, 1));
        }

        void ResetNameLift()
        {
            // Keeps the current X and Y and resets only the lift to 0.
            SetNamePosition((double)signX.Value, (double)signY.Value, 0, false);
        }

        void NameMoveChanged(object s, EventArgs e)
        {
            if (!syncingNameMovement && !loading) SetNamePosition((double)nameMoveX.Value, (double)nameMoveY.Value, (double)nameMoveZ.Value, false);
        }

        void ResetPose()
        {
            ApplyPose(ModelPose.Identity);
        }

        void Uniform3DChanged(object s, EventArgs e)
        {
            viewer.UniformScale = uniform3D.Checked;
            // Turning uniform scale on copies the X scale to Y and Z.
            if (uniform3D.Checked && !loading) { var pose = ReadPose(); pose.Scale = new System.Windows.Media.Media3D.Vector3D(pose.Scale.X, pose.Scale.X, pose.Scale.X); ApplyPose(pose); }
        }

        void PoseChanged(object s, EventArgs e)
        {
            // In batch mode a pose change only marks the project dirty instead of posing the
            // viewer live.
            if (!loading) { if (StampBatch) MarkDirty(); else viewer.SetPose(ReadPose()); }
        }

        void ScaleChanged(object s, EventArgs e)
        {
            if (loading) return;
            var pose = ReadPose();
            if (uniform3D.Checked)
            {
                // The sender's value is a percentage applied to all three axes. For example, 150
                // gives a scale of 1.5.
                double uniform = (double)((NumericUpDown)s).Value / 100;
                pose.Scale = new System.Windows.Media.Media3D.Vector3D(uniform, uniform, uniform);
                ApplyPose(pose);
            }
            else ApplyPose(pose);
        }

        void CenterInitial()
        {
            signInitialX.Value = 0;
            signInitialY.Value = 0;
            signInitialZ.Value = 0;
        }

        void MoveInitial(double dx, double dy, double size)
        {
            // History is committed before and after, so the move and resize undo together.
            CommitHistory();
            decimal oldX = signInitialX.Value, oldY = signInitialY.Value, oldSize = signInitialScale.Value;
            SetRange(signInitialX, (double)oldX + dx); SetRange(signInitialY, (double)oldY + dy);
            SetRange(signInitialScale, size); CommitHistory();
            // When nothing changed (e.g. values already at their range limit), no ValueChanged
            // fires, so the view is refreshed explicitly.
            if (oldX == signInitialX.Value && oldY == signInitialY.Value && oldSize == signInitialScale.Value) RefreshView();
        }

        void ViewerResized(object s, EventArgs e)
        {
            FitWorkspace();
        }

        void ResetViewClick()
        {
            viewer.ResetView();
        }

        void ShowReleaseHistory(object s, EventArgs e)
        {
            ReleaseHistory.ShowTimeline(this);
        }

        void CheckUpdatesClick(object s, EventArgs e)
        {
            if (checkUpdatesRequested != null) checkUpdatesRequested();
        }

        void ArtworkDragEnter(object s, DragEventArgs e)
        {
            // Drops are accepted as copies only when the image is editable and the data can be
            // imported.
            e.Effect = CanEditImage && CanImport(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void ArtworkDragDrop(object s, DragEventArgs e)
        {
            if (CanEditImage) Run(delegate { ImportData(e.Data); });
        }

        void ThresholdChanged(object s, EventArgs e)
        {
            UpdateMask();
        }

        void LineCurveChanged(object s, EventArgs e)
        {
            if (loading) return;
            // The on-screen mask is re-rendered with the new curve before the 2D change is marked.
            if (current != null) artwork.RefreshMask(current, (double)lineCurve.Value);
            MarkDirty2D();
        }

        void ShapeValueChanged(object s, EventArgs e)
        {
            MarkDirty();
        }

        void OffsetValueChanged(object s, EventArgs e)
        {
            MarkDirty();
        }

        void SignTextChanged(object s, EventArgs e)
        {
            QueueText();
        }

        void InitialTextChanged(object s, EventArgs e)
        {
            QueueText();
        }

        void MaskOptionChanged(object s, EventArgs e)
        {
            UpdateMask();
        }

        void MaskModeChanged(object s, EventArgs e)
        {
            UpdateMask();
        }

        void LetteringValueChanged(object s, EventArgs e)
        {
            MarkDirty();
        }

        void SignValueChanged(object s, EventArgs e)
        {
            MarkDirty();
        }

        void SignInsertChanged(object s, EventArgs e)
        {
            // A positive insert depth resets the lift to 0, so the two are not combined.
            if (!loading && !syncingNameMovement && signInsert.Value > 0) signLift.Value = 0;
        }

        void LetteringLayoutChanged()
        {
            // Skipped during loading or name-movement syncing. The model is marked dirty only in
            // lettering mode.
            if (loading || syncingNameMovement) return;
            RefreshLettering();
            if (kind.SelectedIndex == LetteringMode) MarkDirty();
        }

        void EjectorValueChanged(object s, EventArgs e)
        {
            MarkDirty();
        }

        void UpdateEjectorControls()
        {
            var hasStem = ejectStyle.SelectedIndex != CutterOptions.NoHandle;
            // Grip size applies only when there is a stem and the style index is above 0.
            ejectGripWidth.Enabled = ejectGripHeight.Enabled = hasStem && ejectStyle.SelectedIndex > 0;
            ejectStemHeight.Enabled = ejectStemWidth.Enabled = ejectX.Enabled = ejectY.Enabled = hasStem;
        }

        void EjectorStyleChanged(object s, EventArgs e)
        {
            // Choosing no handle makes the body span the full base plus detail height.
            if (!loading && ejectStyle.SelectedIndex == CutterOptions.NoHandle) SetRange(ejectBody, (double)(baseHeight.Value + detail.Value));
        }
    }
}
