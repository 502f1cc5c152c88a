/*
 * Keeps the lettering editor and the project lifecycle of the Studio form in step. Lettering
 * controls are read into LetteringSettings and ModelPose values, which RefreshLettering pushes to
 * the 2D canvas and the 3D viewer. Adjust2D, MoveName, SetNamePosition and the sign-object methods
 * edit those controls, each wrapping its change between two CommitHistory calls. SwitchMode and
 * NewProject save the active project, CreateProject builds per-kind settings, OpenProject checks
 * and decodes the stored image data before restoring controls, and SaveActiveProject writes
 * controls, buffers, edits, cuts and a thumbnail back to the library. The loading, openingProject
 * and syncingNameMovement flags are raised while controls are set from code, and
 * ScheduleProjectSave and SetNamePosition return early while they are set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media.Media3D;

namespace BraveLix
{
    sealed partial class Studio : Form
    {
        void ResetHandle()
        {
            // History is committed before and after the control changes, the same bracketing the
            // other edit methods here use.
            CommitHistory();
            handleStyle.SelectedIndex = Solid.ReferenceHandle;
            // Grip height follows the width at a 21:23 ratio, rounded to one decimal and clamped
            // to the control's range; for example width 23 gives 21 and width 46 gives 42.
            gripHeight.Value = Math.Max(gripHeight.Minimum, Math.Min(gripHeight.Maximum,
                Math.Round(width.Value * 21m / 23m, 1)));
            // Grip diameter uses an 18:23 ratio, so width 23 gives 18 and width 46 gives 36, again
            // clamped to the control's range.
            gripDiameter.Value = Math.Max(gripDiameter.Minimum, Math.Min(gripDiameter.Maximum,
                Math.Round(width.Value * 18m / 23m, 1)));
            handleJoin.Value = 0m;
            footRim.Checked = false;
            CommitHistory();
            Say("Cabo padrão restaurado.");
        }

        LetteringSettings ReadLettering()
        {
            // Insertion is capped at the largest value the current base, rise and floor allow,
            // even if signInsert still holds a larger number.
            double insertion = Math.Min((double)signInsert.Value, Lettering.MaximumInsertion(
                (double)signBase.Value, (double)signRise.Value, (double)signFloor.Value));
            // NameRise is reduced by the insertion, so rise 15 with insertion 5 gives 10. Lift
            // only counts when insertion is zero, so the name is either sunk or lifted.
            // InitialYScale is capped so Height × InitialScale% × the Y factor stays at 200; with
            // height 120 at 100% the cap is about 1.667, so a 180% setting becomes 166.7%.
            // Math.Max(0.01) keeps the divisor above zero.
            return new LetteringSettings {
                Name = signName.Text, Initial = signInitial.Text,
                Height = (double)signHeight.Value, BaseDepth = (double)signBase.Value,
                NameScale = (double)signNameScale.Value, InitialScale = (double)signInitialScale.Value,
                NameRise = (double)signRise.Value - insertion, Insertion = insertion,
                NameLift = insertion > 0 ? 0 : (double)signLift.Value,
                Gap = (double)signGap.Value, FloorGap = (double)signFloor.Value,
                X = (double)signX.Value, Y = (double)signY.Value,
                Font = signFont.SelectedIndex, InitialFont = signInitialFont.SelectedIndex,
                InitialX = (double)signInitialX.Value, InitialY = (double)signInitialY.Value,
                InitialZ = (double)signInitialZ.Value,
                InitialXScale = (double)signInitialWidth.Value / 100.0,
                InitialYScale = Math.Min((double)signInitialHeightScale.Value / 100.0,
                    200.0 / Math.Max(0.01, (double)(signHeight.Value * signInitialScale.Value / 100m))),
                NameXScale = (double)signNameWidth.Value / 100.0,
                NameYScale = (double)signNameHeightScale.Value / 100.0,
                Objects = SignObject.Parse(signObjectsSetting.Text),
                Paints = SignPaint.Parse(signPaintSetting.Text),
                ObjectInsertion = (double)signObjectInsert.Value,
                ObjectThickness = (double)signObjectThickness.Value,
                PaintDepth = (double)signPaintDepth.Value };
        }

        ModelPose ReadPose()
        {
            // Pose controls hold percentages, so 100 becomes a factor of 1.0.
            Vector3D scale = new Vector3D((double)poseScale[0].Value / 100.0,
                (double)poseScale[1].Value / 100.0, (double)poseScale[2].Value / 100.0);
            // In lettering mode the Y scale gets a cap: InitialScale is a percentage and
            // InitialYScale a factor, so height 120, InitialScale 100 and factor 1 give 120 and a
            // cap of 200/120 ≈ 1.667.
            if (kind.SelectedIndex == LetteringMode)
            {
                LetteringSettings settings = ReadLettering();
                double maxYScale = 200.0 / Math.Max(0.01, settings.Height
                    * settings.InitialScale * settings.InitialYScale / 100.0);
                if (scale.Y > maxYScale)
                {
                    scale.Y = maxYScale;
                    // With uniform 3D scaling on, X and Z drop to the same cap so the three axes
                    // stay equal.
                    if (uniform3D.Checked) scale.X = scale.Z = maxYScale;
                }
            }
            return new ModelPose { Scale = scale,
                Shift = new Vector3D((double)poseShift[0].Value, (double)poseShift[1].Value,
                    (double)poseShift[2].Value) }; }

        void ApplyPose(ModelPose pose)
        {
            // The previous loading value is saved and restored, so a call made while loading is
            // already set leaves it set.
            bool wasLoading = loading; loading = true;
            try {
                SetRange(poseShift[0], pose.Shift.X); SetRange(poseShift[1], pose.Shift.Y);
                SetRange(poseShift[2], pose.Shift.Z);
                SetRange(poseScale[0], pose.Scale.X * 100); SetRange(poseScale[1], pose.Scale.Y * 100);
                SetRange(poseScale[2], pose.Scale.Z * 100);
                // The requested scale is written first and then read back through ReadPose, which
                // applies the lettering cap; the capped values are written again so the controls
                // never show more than the viewer gets.
                ModelPose clamped = ReadPose();
                SetRange(poseScale[0], clamped.Scale.X * 100);
                SetRange(poseScale[1], clamped.Scale.Y * 100);
                SetRange(poseScale[2], clamped.Scale.Z * 100);
            } finally { loading = wasLoading; }
            // In a stamp batch the change is only marked dirty; otherwise the viewer gets the
            // final pose at once.
            if (StampBatch) MarkDirty(); else viewer.SetPose(ReadPose());
            ScheduleHistory();
        }

        // Moves or resizes one lettering part. Part 0 is the initial, 1 is the name,
        // 2 and above are the extra objects.
        void Adjust2D(int piece, double dx, double dy, double xScale, double yScale)
        {
            In2D(() => Adjust2DCore(piece, dx, dy, xScale, yScale));
        }

        void Adjust2DCore(int piece, double dx, double dy, double xScale, double yScale)
        {
            // Negative part numbers mean nothing is selected and are ignored; an object index past
            // the parsed list is ignored too.
            if (piece < 0) return;
            if (piece >= 2)
            {
                // Extra object: resizes scale its stored size.
                List<SignObject> objects = SignObject.Parse(signObjectsSetting.Text);
                int obj = piece - 2;
                if (obj >= objects.Count) return;
                CommitHistory();
                objects[obj].X += dx; objects[obj].Y += dy;
                // One stored size takes both axis factors through their geometric mean and is
                // clamped to 2–200; size 20 with factors 2 and 0.5 stays 20, while 1.5 on both
                // axes gives 30.
                objects[obj].Size = Math.Max(2.0, Math.Min(200.0, objects[obj].Size * Math.Sqrt(xScale * yScale)));
                signObjectsSetting.Text = SignObject.Format(objects);
                // syncingObjectSize is raised only while the size field is updated from code, and
                // is cleared in finally even if the assignment throws.
                syncingObjectSize = true;
                try { SetRange(signObjectSize, objects[obj].Size); } finally { syncingObjectSize = false; }
                CommitHistory();
                return;
            }
            CommitHistory();
            // Part 0 uses the initial's position and scale fields; any other part below 2 (the
            // name) uses the name's fields.
            NumericUpDown x = piece == 0 ? signInitialX : signX;
            NumericUpDown y = piece == 0 ? signInitialY : signY;
            NumericUpDown width = piece == 0 ? signInitialWidth : signNameWidth;
            NumericUpDown height = piece == 0 ? signInitialHeightScale : signNameHeightScale;
            // New width and height are computed from the values before any field changes, so a
            // move and a resize in the same call don't affect each other.
            double newW = (double)width.Value * xScale, newH = (double)height.Value * yScale;
            SetRange(x, (double)x.Value + dx);
            SetRange(y, (double)y.Value + dy);
            // Size fields are only written when their factor differs from 1, so a plain move never
            // re-rounds or re-clamps the current scale.
            if (xScale != 1) SetRange(width, newW);
            if (yScale != 1) SetRange(height, newH);
            CommitHistory();
        }

        void RefreshLettering()
        {
            // Name movement is synced first because it lowers signInsert's maximum, which
            // ReadLettering then relies on.
            SyncNameMovement();
            letteringCanvas.Settings = ReadLettering(); letteringCanvas.Invalidate();
            viewer.InitialSize = (double)signInitialScale.Value;
            viewer.SetPose(ReadPose());
        }

        void ResetLetteringDimensions()
        {
            CommitHistory();
            // loading is raised so these assignments don't schedule a project save; it is reset to
            // false rather than to its previous value.
            loading = true;
            try {
                signHeight.Value = 120; signBase.Value = 30; signRise.Value = 15;
                signInitialScale.Value = 100; signInitialHeightScale.Value = 100;
                // The insertion maximum is raised to 60 before setting the value 5, because
                // NumericUpDown throws if a value exceeds its current maximum, which
                // SyncNameMovement may have lowered; RefreshLettering recomputes the real limit
                // afterwards.
                signLift.Value = 0; signInsert.Maximum = 60; signInsert.Value = 5;
                signX.Value = 0; signY.Value = 0; signInitialZ.Value = 0;
                foreach (NumericUpDown field in poseScale) field.Value = 100;
            } finally { loading = false; }
            RefreshLettering(); MarkDirty(); CommitHistory();
        }

        static Color ReadColor(string value, string fallback)
        {
            int color;
            // Only the exact form "#RRGGBB" is parsed, so "#FF8000" gives 255, 128, 0 at full
            // alpha. Anything else, including shorthand or an alpha channel, falls back to the
            // given HTML colour.
            if (!string.IsNullOrEmpty(value) && value.Length == 7 && value[0] == '#'
                && int.TryParse(value.Substring(1), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out color))
                return Color.FromArgb(255, (color >> 16) & 255, (color >> 8) & 255, color & 255);
            return ColorTranslator.FromHtml(fallback);
        }

        static void UpdateColorButton(Button button, Color color)
        {
            button.BackColor = color;
            // Text contrast uses the 0.299/0.587/0.114 luminance weights with a threshold of 145:
            // yellow (255,255,0) scores about 226 and gets dark text, while blue (0,0,255) scores
            // about 29 and gets white.
            button.ForeColor = color.R * 0.299 + color.G * 0.587 + color.B * 0.114 >= 145
                ? Color.FromArgb(20, 20, 28) : Color.White;
            button.Invalidate();
        }

        void RefreshLetteringColors()
        {
            // Stored colours fall back to the defaults when empty or malformed, and both the 2D
            // canvas and the 3D viewer get the same pair.
            Color initial = ReadColor(initialColorSetting.Text, DefaultInitialColor);
            Color name = ReadColor(nameColorSetting.Text, DefaultNameColor);
            letteringCanvas.InitialColor = initial;
            letteringCanvas.NameColor = name;
            letteringCanvas.Invalidate();
            viewer.SetLetteringColors(initial, name);
        }

        void ChooseLetteringColor(TextBox setting, string fallback)
        {
            using (ColorDialog dialog = new ColorDialog { FullOpen = true, AnyColor = true,
                   Color = ReadColor(setting.Text, fallback) })
            {
                // A cancelled dialog returns before any history commit, so only a confirmed pick
                // leaves an undo step.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                CommitHistory();
                Color color = dialog.Color;
                // The colour is written as uppercase "#RRGGBB", the one form ReadColor accepts.
                setting.Text = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
                    color.R, color.G, color.B);
                CommitHistory();
            }
        }

        // Keeps the name movement controls and their bounds in sync with the
        // insertion limit of the base.
        void SyncNameMovement()
        {
            // While this flag is set, SetNamePosition returns at once, so the assignments below
            // can't start a nested move.
            syncingNameMovement = true;
            try {
                double maximum = Lettering.MaximumInsertion((double)signBase.Value,
                    (double)signRise.Value, (double)signFloor.Value);
                // The maximum is floored to two decimals, with a tiny epsilon against floating
                // error; 12.3456 becomes 12.34, so the control never allows more than the geometry
                // permits.
                decimal maximumValue = (decimal)(Math.Floor(maximum * 100 + 0.000001) / 100);
                signInsert.Maximum = maximumValue;
                // The combined Z control shows lift minus insertion, so its lowest value is the
                // negated maximum insertion.
                nameMoveZ.Minimum = -maximumValue;
                // Insertion and lift are kept exclusive: when both are positive, lift is dropped.
                if (signInsert.Value > 0 && signLift.Value > 0) signLift.Value = 0;
                nameMoveX.Value = signX.Value;
                nameMoveY.Value = signY.Value;
                nameMoveZ.Value = signLift.Value - signInsert.Value;
                // The viewer gets the remaining travel from the current Z, not absolute bounds;
                // with minimum -10 and value -5 it may move down 5 more.
                viewer.MinimumNameMoveZ = (double)(nameMoveZ.Minimum - nameMoveZ.Value);
                viewer.MaximumNameMoveZ = (double)(nameMoveZ.Maximum - nameMoveZ.Value);
            } finally { syncingNameMovement = false; }
        }

        // Stores X/Y, and Z as either insertion (negative) or lift (positive).
        void MoveName(Vector3D delta)
        {
            // The current vertical position merges both fields: lift 0 with insertion 3 is -3.
            double vertical = (double)(signLift.Value - signInsert.Value);
            SetNamePosition((double)signX.Value + delta.X, (double)signY.Value + delta.Y, vertical + delta.Z, false);
        }

        void SetNamePosition(double x, double y, double z, bool regenerate)
        {
            if (syncingNameMovement) return;
            CommitHistory();
            syncingNameMovement = true;
            // A negative Z becomes insertion and a positive Z becomes lift, so -3 gives insertion
            // 3 and lift 0, and 4 gives lift 4 and insertion 0; each is clamped to its control's
            // range.
            try { SetRange(signX, x); SetRange(signY, y); SetRange(signInsert, Math.Max(0, -z)); SetRange(signLift, Math.Max(0, z)); }
            finally { syncingNameMovement = false; }
            RefreshLettering(); MarkDirty(); CommitHistory();
            // The model is only rebuilt on request, and only once generation has started.
            if (regenerate && started) GenerateModel(true);
        }

        // Clamp a pending numeric value to the control's own range (rounded to its decimals).
        static void SetRange(NumericUpDown field, double value)
        {
            // The value is rounded to the field's decimal places before clamping; with one decimal
            // place, 3.26 becomes 3.3.
            field.Value = Math.Max(field.Minimum, Math.Min(field.Maximum,
                Math.Round((decimal)value, field.DecimalPlaces)));
        }

        void RemoveImage()
        {
            // Without an image only a message is shown, and history is untouched.
            if (pixels == null) { Say("Nenhuma imagem para remover."); return; }
            FlushEditor(); CommitHistory();
            // StampBatch is read before the tiles are cleared, and that saved value picks the
            // history handling and message below.
            bool stampRemoval = StampBatch;
            ClearStampTiles();
            pixels = null; imageColors = null; edits = null;
            current = null; imageW = imageH = 0; artwork.ClearMask();
            projectName = "bravelix";
            // In lettering mode the generated model is kept, since it doesn't come from the image.
            if (kind.SelectedIndex != LetteringMode) ResetGeneratedModel();
            CommitHistory();
            // Removing a stamp mosaic wipes the history and starts it again from this state, so
            // unlike a single image it can't be undone.
            if (stampRemoval) { history.Clear(); historyIndex = -1; CommitHistory(); }
            Say(stampRemoval ? "Mosaico removido." : "Imagem removida. Use Desfazer para recuperá-la.");
        }

        void AddSignObject()
        {
            LetteringSettings settings = ReadLettering();
            // The object starts at the initial's origin, raised by 30% of the lettering height,
            // and keeps that spot if no sampled point is found.
            SignObject added = new SignObject { Shape = Math.Max(0, signObjectShape.SelectedIndex),
                Size = (double)signObjectSize.Value, Color = signPalette.Selected,
                X = settings.InitialX, Y = settings.InitialY + settings.Height * 0.3 };
            // Look for a random spot in the upper part of the initial that fully holds
            // the object without touching the name or the other objects.
            try {
                // An InvalidOperationException while building or probing the art is reported as a
                // missing name or initial, and the method returns before any history commit.
                using (LetteringArt art = new LetteringArt(settings)) {
                RectangleF bounds = art.Initial.GetBounds();
                // The probe radius is 0.42 × the object size; size 20 gives 8.4.
                double halfWidth = added.Size * 0.42;
                PointF? placed = null, fallback = null;
                // At most 400 random points are tried, stopping at the first one that passes every
                // check.
                for (int attempt = 0; attempt < 400 && !placed.HasValue; attempt++)
                {
                    // X is drawn so the probe circle fits across the bounds. Y is drawn from the
                    // top 42% of the initial's height: with height 100 and radius 8.4, Y falls
                    // between Top+8.4 and Top+42.
                    float x = (float)(bounds.Left + halfWidth + signRandom.NextDouble()
                        * Math.Max(0, bounds.Width - 2 * halfWidth));
                    float y = (float)(bounds.Top + halfWidth + signRandom.NextDouble()
                        * Math.Max(0, bounds.Height * 0.42 - halfWidth));
                    // The centre must lie inside the initial's path.
                    if (!art.Initial.IsVisible(x, y)) continue;
                    bool clear = true;
                    // Twelve points 30° apart on the probe circle must also lie inside the
                    // initial.
                    for (int i = 0; i < 12 && clear; i++)
                    {
                        double angle = i * Math.PI / 6;
                        clear = art.Initial.IsVisible((float)(x + halfWidth * Math.Cos(angle)),
                            (float)(y + halfWidth * Math.Sin(angle)));
                    }
                    if (!clear) continue;
                    // The name must cover neither the centre nor any of the twelve rim points.
                    bool noOverlap = !art.Name.IsVisible(x, y);
                    for (int i = 0; i < 12 && noOverlap; i++)
                    {
                        double angle = i * Math.PI / 6;
                        noOverlap = !art.Name.IsVisible((float)(x + halfWidth * Math.Cos(angle)),
                            (float)(y + halfWidth * Math.Sin(angle)));
                    }
                    // Existing objects are only tested at the candidate's centre.
                    foreach (GraphicsPath path in art.Objects)
                        if (noOverlap && path.IsVisible(x, y)) noOverlap = false;
                    // The first point that fits inside the initial but touches the name or an
                    // object is kept as a fallback.
                    if (noOverlap) placed = new PointF(x, y);
                    else if (!fallback.HasValue) fallback = new PointF(x, y);
                }
                // A clear point wins; otherwise the fallback is used; if neither exists the
                // default spot stays and a message says so.
                PointF? final = placed ?? fallback;
                if (final.HasValue)
                {
                    // Visible 2D point -> internal model coordinates used by rendering.
                    added.X = final.Value.X;
                    // Y is negated, turning the downward screen axis into the model's upward axis.
                    added.Y = -final.Value.Y;
                }
                else Say("Não achei espaço inteiro no alto da inicial; o objeto ficou no topo. Arraste-o para outro lugar.");
                }
            } catch (InvalidOperationException) {
                Say("Digite o nome e a inicial antes de adicionar objetos.");
                return;
            }
            CommitHistory();
            List<SignObject> objects = SignObject.Parse(signObjectsSetting.Text);
            objects.Add(added);
            signObjectsSetting.Text = SignObject.Format(objects);
            // After Add the new object's index is Count − 1, and parts number 2 upward, so its
            // part number is Count + 1.
            letteringCanvas.SelectedPart = objects.Count + 1;
            CommitHistory();
            // The shape name comes from SignObject.Shapes at the stored Shape index, which was
            // clamped to at least 0.
            Say(SignObject.Shapes[added.Shape] + " adicionado no alto da inicial. Arraste para reposicionar e clique em Aplicar.");
        }

        void RemoveSignObject()
        {
            List<SignObject> objects = SignObject.Parse(signObjectsSetting.Text);
            if (objects.Count == 0) return;
            // The selected object is removed when the selection points to a valid object;
            // otherwise the last object goes.
            int selected = letteringCanvas.SelectedPart >= 2 && letteringCanvas.SelectedPart - 2 < objects.Count
                ? letteringCanvas.SelectedPart - 2 : objects.Count - 1;
            CommitHistory();
            objects.RemoveAt(selected);
            signObjectsSetting.Text = SignObject.Format(objects);
            // Selection returns to part 0, the initial, since the removed part number may no
            // longer exist.
            letteringCanvas.SelectedPart = 0;
            CommitHistory();
            Say("Objeto removido. Use Desfazer para recuperá-lo.");
        }

        void ClearLettering()
        {
            // Nothing happens when both name and initial are empty, even if objects or paints
            // remain.
            if (signName.TextLength == 0 && signInitial.TextLength == 0) return;
            FlushEditor(); CommitHistory();
            // Objects and paint marks go with the text, and the generated model is reset.
            signName.Clear(); signInitial.Clear(); signObjectsSetting.Text = ""; signPaintSetting.Text = "";
            ResetGeneratedModel(); CommitHistory();
            Say("Composição removida. Use Desfazer para recuperá-la.");
        }

        /// <summary>
        /// Image editing needs an open project that is neither lettering nor converter.
        /// </summary>
        bool CanEditImage { get { return activeProject != null && activeProject.Kind != LetteringMode && activeProject.Kind != ConverterMode; } }

        bool ConverterActive { get { return activeProject != null && activeProject.Kind == ConverterMode; } }

        void NewProject()
        {
            Run(() =>
            {
                // The active project is saved without forcing, so it is only written when a change
                // is pending.
                FlushEditor(); CommitHistory(); SaveActiveProject(false);
                activeProject = null; ClearStampTiles(); ResetGeneratedModel();
                pixels = null; imageColors = null; edits = null; current = null;
                imageW = imageH = 0; artwork.ClearMask(); ShowHome();
            });
        }

        void UpdateModeButtons()
        {
            int selected = activeProject == null ? -1 : activeProject.Kind;
            // Button indexes match project kinds, so the button at the active kind's index is lit.
            for (int i = 0; i < modeButtons.Count; i++)
            {
                bool active = i == selected;
                Color ink = StarTheme.KindColor(i);
                // Inactive buttons show the theme button colour blended 20% toward their kind's
                // colour.
                modeButtons[i].BackColor = active ? ink : StarTheme.Blend(StarTheme.Button, ink, 0.20);
                modeButtons[i].ForeColor = active ? Color.FromArgb(20, 20, 28) : StarTheme.Text;
                modeButtons[i].Invalidate();
            }
        }

        void SwitchMode(int type)
        {
            // Choosing the kind already open does nothing.
            if (activeProject != null && activeProject.Kind == type) return;
            Run(() => {
                FlushEditor(); CommitHistory(); SaveActiveProject(true);
                // The first library project of the requested kind is reopened; a new one is only
                // created when none exists, so each mode reuses one project.
                ProjectDocument existing = System.Linq.Enumerable.FirstOrDefault(library.List(), doc => doc.Kind == type);
                if (existing != null) OpenProject(existing.Id); else CreateProject(type);
                UpdateModeButtons();
            });
        }

        void ShowHome()
        {
            converter.CloseImages();
            workspace.Visible = false; Text = "BraveLix";
            home.ShowProjects(library.List()); home.Visible = true; home.BringToFront();
        }

        void CreateProject(int type)
        {
            if (type == ConverterMode)
            {
                // Converter projects take their settings from the converter's last state rather
                // than the startup values.
                ProjectDocument converterDoc = new ProjectDocument {
                    Id = Guid.NewGuid().ToString("N"), Kind = type,
                    Title = ProjectLibrary.Kinds[type] + " sem título",
                    Settings = converter.LastSettings() };
                library.Save(converterDoc);
                OpenProject(converterDoc.Id);
                return;
            }
            // The startup values are copied so the per-kind overrides below don't change the
            // shared defaults.
            Dictionary<string, object> settings = new Dictionary<string, object>(startupValues);
            settings["texto"] = ""; settings["letreiro_nome"] = "";
            settings["letreiro_inicial"] = ""; settings["modelo"] = type;
            settings["rotacao"] = 0m;
            // Kind 1 gets its own base and relief values plus the full set of ejector defaults.
            if (type == 1)
            {
                settings["espessura_base"] = 4m;
                settings["altura_relevo"] = 26m;
                settings["ejetor_altura"] = 30m; settings["ejetor_estilo"] = CutterOptions.NoHandle;
                settings["ejetor_haste_altura"] = 15;
                settings["ejetor_haste_diametro"] = 10; settings["folga_ejetor"] = 0.40m;
                settings["ejetor_pegador_largura"] = 10; settings["ejetor_pegador_altura"] = 3;
                settings["ejetor_x"] = settings["ejetor_y"] = 0;
                settings["ejetor_relevo"] = 2m;
                settings["ejetor_marca_tipo"] = 0;
            }
            // Kind 0 takes every entry from StampDefaults, replacing matching startup keys.
            if (type == 0) foreach (KeyValuePair<string, object> item in StampDefaults) settings[item.Key] = item.Value;
            if (type == MoldMode)
            {
                settings["diametro"] = 40m; settings["espessura_base"] = 3m; settings["altura_relevo"] = 20m;
                settings["traco_contorno"] = 2.4m; settings["forma_perfil"] = MoldOptions.Draft;
                settings["forma_angulo"] = 3m; settings["forma_furo"] = true;
                settings["forma_furo_diametro"] = 2m; settings["forma_furo_x"] = 0m;
                settings["forma_furo_y"] = 0m; settings["forma_detalhe"] = 2m;
                settings["forma_tipo"] = 0; settings["forma_silicone_lateral"] = 8m;
                settings["forma_silicone_topo"] = 5m;
            }
            if (type == 1) settings["ejetor_boleado"] = 0m;
            if (type == LetteringMode)
            {
                settings["letreiro_altura"] = 120;
                settings["letreiro_base"] = 30;
                settings["letreiro_espessura_nome"] = 15;
                settings["letreiro_encaixe"] = 5;
                settings["letreiro_elevar_nome"] = 0;
                settings["letreiro_x"] = settings["letreiro_y"] = settings["letreiro_inicial_z"] = 0;
                settings["letreiro_tamanho_inicial"] = 100; settings["letreiro_inicial_sy"] = 100;
                settings["escala_3d_x"] = settings["escala_3d_y"] = settings["escala_3d_z"] = 100;
            }
            // When the startup values belong to another kind, relief height is reset: 20 for
            // molds, 26 for kind 1 and 5 otherwise.
            if ((int)Convert.ToDecimal(startupValues["modelo"], CultureInfo.InvariantCulture) != type)
                settings["altura_relevo"] = type == MoldMode ? 20m : type == 1 ? 26m : 5m;
            // Ids are GUIDs in the 32-digit "N" form, without hyphens.
            ProjectDocument document = new ProjectDocument { Id = Guid.NewGuid().ToString("N"), Kind = type,
                Title = ProjectLibrary.Kinds[type] + " sem título", Settings = settings };
            library.Save(document);
            OpenProject(document.Id);
        }

        void OpenConverter(ProjectDocument doc)
        {
            // openingProject makes ScheduleProjectSave ignore changes raised while the converter
            // loads.
            openingProject = true;
            try {
                // Pending timers are stopped so a save, history or brush tick queued for the
                // previous project can't fire against the new one.
                historyTimer.Stop(); brushTimer.Stop(); textTimer.Stop(); projectSaveTimer.Stop(); liveTimer.Stop();
                activeProject = doc; projectChanged = false;
                projectTitle.Text = doc.Title ?? ProjectLibrary.Kinds[doc.Kind];
                scroller.Visible = false;
                converter.Visible = true; converter.BringToFront();
                home.Visible = false; workspace.Visible = true; workspace.BringToFront();
                Text = "BraveLix · " + ProjectLibrary.Kinds[doc.Kind];
                converter.Open(doc.Settings);
            } finally { openingProject = false; }
            // The change flag is cleared again after the guard drops, as the project was only just
            // loaded.
            projectChanged = false;
            UpdateModeButtons();
        }

        void OpenProject(string id)
        {
            ProjectDocument doc = library.Open(id);
            bool noticeOutlineFix = false;
            // Converter projects use their own view and skip the image and control restore.
            if (doc.Kind == ConverterMode) { OpenConverter(doc); return; }
            converter.CloseImages();
            converter.Visible = false; scroller.Visible = true;
            byte[] imageBytes = string.IsNullOrEmpty(doc.Image) ? null : Convert.FromBase64String(doc.Image);
            byte[] imageColorBytes = string.IsNullOrEmpty(doc.ImageColors)
                ? null : Convert.FromBase64String(doc.ImageColors);
            // Stored colours must hold 3 bytes per pixel, so a 100×100 image of 10000 bytes needs
            // exactly 30000 colour bytes.
            if (imageColorBytes != null && (imageBytes == null || imageColorBytes.Length != imageBytes.Length * 3))
                throw new InvalidOperationException("As cores salvas estão inválidas.");
            byte[] editBytes = string.IsNullOrEmpty(doc.Edits) ? null : Convert.FromBase64String(doc.Edits);
            // Each side must be 28–1024, the pixel bytes must equal width × height, and any edit
            // buffer must match that length; these checks run before the active project or buffers
            // are replaced.
            if (imageBytes != null && (doc.Width < 28 || doc.Width > 1024 || doc.Height < 28
                || doc.Height > 1024 || imageBytes.Length != doc.Width * doc.Height
                || (editBytes != null && editBytes.Length != imageBytes.Length)))
                throw new InvalidOperationException("A imagem salva neste projeto está inválida.");
            // Edit bytes are copied as raw bits into signed cells, so stored values of 128 and
            // above become negative.
            sbyte[] editCells = new sbyte[imageBytes == null ? 0 : imageBytes.Length];
            if (editBytes != null && editCells.Length > 0) Buffer.BlockCopy(editBytes, 0, editCells, 0, editCells.Length);
            openingProject = true;
            try {
                historyTimer.Stop(); brushTimer.Stop(); textTimer.Stop(); projectSaveTimer.Stop();
                ResetGeneratedModel();
                activeProject = doc; projectChanged = false;
                projectTitle.Text = doc.Title ?? ProjectLibrary.Kinds[doc.Kind];
                Dictionary<string, object> restored = new Dictionary<string, object>(doc.Settings);
                // The settings' model entry is forced to the document kind, whatever was stored.
                restored["modelo"] = doc.Kind;
                // A mold project without the revised marker and with detail absent or 0 gets
                // detail 2 and a notice; the forced save below writes the marker, so this
                // migration runs once.
                if (doc.Kind == MoldMode && !restored.ContainsKey("forma_detalhe_revisado")
                    && (!restored.TryGetValue("forma_detalhe", out object oldDetail)
                        || Convert.ToDecimal(oldDetail, CultureInfo.InvariantCulture) == 0))
                { restored["forma_detalhe"] = 2m; noticeOutlineFix = true; }
                RestoreControls(restored);
                // The text timer is stopped again after controls are restored, so a tick started
                // during the restore doesn't fire.
                textTimer.Stop();
                cuts.AddRange(System.Linq.Enumerable.Select(doc.Cuts ?? new ProjectCut[0],
                    c => new CutSetting(c.Name, c.AlongX, c.Position, c.Pin, c.Diameter, c.Gap)));
                pixels = imageBytes; imageColors = imageColorBytes; edits = imageBytes == null ? null : editCells;
                current = null; imageW = doc.Width; imageH = doc.Height;
                projectName = doc.SourceName ?? "bravelix";
                // The mask is cleared first and only rebuilt when the project has pixels.
                artwork.ClearMask(); if (pixels != null) UpdateMask();
                RestoreStampTiles(doc); RefreshLettering();
                // History is wiped so undo can't step into the previous project; the commit after
                // the guard records this project as the first state.
                history.Clear(); historyIndex = -1;
                home.Visible = false; workspace.Visible = true; workspace.BringToFront();
                Text = "BraveLix · " + ProjectLibrary.Kinds[doc.Kind];
                Say(doc.Kind == LetteringMode ? "Preencha o nome e a inicial do letreiro." : "Abra uma imagem ou continue o projeto salvo.");
            } finally { openingProject = false; }
            CommitHistory(); projectChanged = false; projectSaveTimer.Stop();
            if (noticeOutlineFix) { SaveActiveProject(true); Say("Os traços internos do desenho agora saem em relevo no fundo da forma (Detalhes do desenho no fundo: 2 mm)."); }
            UpdateModeButtons(); autoApply = false; liveTimer.Stop();
            // A project saved with a generated model is rebuilt on open.
            if (doc.Generated) GenerateModel(generating);
        }

        void ScheduleProjectSave()
        {
            // Nothing is scheduled with no active project or while a project or controls are being
            // loaded.
            if (activeProject == null || openingProject || loading) return;
            // Restarting the timer on every change delays the save until the edits pause.
            projectChanged = true; projectSaveTimer.Stop(); projectSaveTimer.Start();
        }

        void SaveActiveProject(bool force)
        {
            projectSaveTimer.Stop();
            // Unless forced, a project is only written when something changed since the last save.
            if (activeProject == null || (!force && !projectChanged)) return;
            ProjectDocument doc = activeProject;
            string title = projectTitle.Text.Trim();
            // A blank title falls back to the kind's name plus "sem título".
            doc.Title = title.Length == 0 ? ProjectLibrary.Kinds[doc.Kind] + " sem título" : title;
            if (doc.Kind == ConverterMode)
            {
                doc.Settings = converter.CaptureSettings(); doc.Settings["modelo"] = doc.Kind;
                // When no new thumbnail can be made, the stored one is kept.
                doc.Thumbnail = converter.Thumbnail() ?? doc.Thumbnail;
                library.Save(doc); projectChanged = false; return;
            }
            doc.Settings = CaptureControls(); doc.Settings["modelo"] = doc.Kind;
            // Mold projects get the marker that stops OpenProject from redoing the detail
            // migration.
            if (doc.Kind == MoldMode) doc.Settings["forma_detalhe_revisado"] = true;
            doc.Image = pixels == null ? null : Convert.ToBase64String(pixels);
            doc.ImageColors = imageColors == null ? null : Convert.ToBase64String(imageColors);
            doc.Edits = null;
            // Edits are only stored when at least one cell is nonzero; the signed cells are copied
            // bit-for-bit to bytes.
            if (edits != null && System.Linq.Enumerable.Any(edits, value => value != 0))
            {
                // The per-cell edit state is only stored once at least one cell was edited.
                byte[] raw = new byte[edits.Length]; Buffer.BlockCopy(edits, 0, raw, 0, raw.Length);
                doc.Edits = Convert.ToBase64String(raw);
            }
            doc.StampTiles = SaveStampTiles(); doc.Thumbnail = CaptureThumbnail() ?? doc.Thumbnail;
            doc.Width = imageW; doc.Height = imageH; doc.SourceName = projectName;
            // The document stays generated when meshes exist, or when it was already generated and
            // generation has started.
            doc.Generated = meshes.Count > 0 || (doc.Generated && started);
            doc.Cuts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cuts, c => c.Document()));
            library.Save(doc); projectChanged = false;
        }

        string CaptureThumbnail()
        {
            try
            {
                // A 3D snapshot is used when meshes exist; otherwise the lettering canvas or the
                // image view is drawn.
                Bitmap live = meshes.Count > 0 ? viewer.Snapshot() : null;
                Control source = kind.SelectedIndex == LetteringMode ? (Control)letteringCanvas : current != null ? artwork : null;
                // With no source, or one smaller than 8 pixels on a side, no thumbnail is made.
                if (live == null && (source == null || source.Width < 8 || source.Height < 8)) return null;
                using (Bitmap image = live ?? new Bitmap(source.Width, source.Height))
                using (Bitmap thumbnail = new Bitmap(180, 120))
                using (Graphics graphics = Graphics.FromImage(thumbnail))
                {
                    graphics.Clear(StarTheme.Viewport);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    if (live == null) source.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
                    // The picture is scaled to fit 180×120 and centred; a 400×200 source scales by
                    // 0.45 to 180×90, drawn 15 pixels from the top.
                    double scale = Math.Min(180.0 / image.Width, 120.0 / image.Height);
                    int width = (int)(image.Width * scale), height = (int)(image.Height * scale);
                    graphics.DrawImage(image, (180 - width) / 2, (120 - height) / 2, width, height);
                    using (MemoryStream encoded = new MemoryStream()) {
                        // The thumbnail is stored as Base64-encoded PNG; any failure while drawing
                        // or encoding returns null.
                        thumbnail.Save(encoded, System.Drawing.Imaging.ImageFormat.Png);
                        return Convert.ToBase64String(encoded.ToArray());
                    }
                }
            }
            catch (Exception) { return null; }
        }
    }
}
