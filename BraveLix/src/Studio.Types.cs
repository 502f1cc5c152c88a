/*
 * Holds the Studio form's shared colors, default stamp settings and small helper types, along with
 * the event handlers that connect its controls to the editor. Control changes mark the model dirty
 * or schedule history and project saves, and timers delay brush, text and live regeneration until
 * input settles. EditState snapshots are compared to decide whether editor contents changed,
 * CutSetting replays a recorded split onto a list of solids by name, and StampTile carries one
 * stamp's image, settings and built geometry. Closing the form flushes config and tries to save
 * the active project first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace BraveLix {
    sealed partial class Studio : Form {
        static readonly Color Canvas = StarTheme.Background, Panel = StarTheme.Surface;
        static readonly Color Ink = StarTheme.Text, Muted = StarTheme.Muted, Mint = StarTheme.Accent;
        static readonly Font InputFont = new Font("Segoe UI", 9.5f);
        static readonly Color PendingColor = Color.FromArgb(255, 196, 92);
        /// <summary>
        /// Values are boxed decimals, an int, bools and a Solid member, so each must be unboxed as
        /// exactly that type; the m suffixes make the numeric ones decimal.
        /// </summary>
        static readonly Dictionary<string, object> StampDefaults = new Dictionary<string, object> {
            { "altura_relevo", 5m }, { "traco_contorno", 1.4m }, { "tipo_relevo", 0 }, { "espelhar", true },
            { "largura_topo", 100m }, { "largura_inferior", 100m }, { "espessura_relevo", 0m },
            { "suavizar_contorno", 5m }, { "arredondamento_relevo", 0.45m }, { "desenho_x", 0m }, { "desenho_y", 0m },
            { "diametro", 23m }, { "espessura_base", 4m }, { "arredondamento_base", 1m }, { "estilo_cabo", Solid.ReferenceHandle },
            { "altura_cabo", 21m }, { "diametro_pegador", 18m }, { "topo_cabo", 0m }, { "borda_pegador", false }
        };

        sealed class EditState {
            public Dictionary<string, object> Values;
            public byte[] Pixels, Colors;
            public sbyte[] Edits;
            public int Width, Height;
            public string Title;
            public CutSetting[] Cuts;
            public bool Generated, Preset;

            public bool SameAs(EditState other) {
                // Pixels and Colors are compared by reference, so a new array with identical bytes
                // counts as a change. Cuts use CutSetting's default reference equality. Values
                // compare key/value pairs in enumeration order. Width, Height, Title and Generated
                // are not compared.
                if (Pixels != other.Pixels || Colors != other.Colors || Preset != other.Preset
                    || !Cuts.SequenceEqual(other.Cuts) || !Values.SequenceEqual(other.Values)) return false;
                // Edits compare by content, and null matches only null.
                return Edits == null ? other.Edits == null : other.Edits != null && Edits.SequenceEqual(other.Edits);
            }
        }

        sealed class CutSetting {
            readonly string name;
            readonly bool axis, pin;
            readonly double percent, diameter, gap;

            public CutSetting(string name, bool axis, double percent, bool pin, double diameter, double gap) {
                this.name = name; this.axis = axis; this.percent = percent;
                this.pin = pin; this.diameter = diameter; this.gap = gap;
            }

            public ProjectCut Document() {
                return new ProjectCut { Name = name, AlongX = axis, Position = percent, Pin = pin, Diameter = diameter, Gap = gap };
            }

            /// <summary>
            /// Replaces the first solid with a matching name in place, so neighbours keep their
            /// order: cutting B in [A, B, C] into two pieces gives [A, B1, B2, C]. Successive cuts
            /// on one list each look up their name in the list the previous cut left.
            /// </summary>
            public void Apply(List<Solid> items) {
                int index = items.FindIndex(item => item.Name == name);
                if (index < 0) throw new InvalidOperationException("A peça do corte anterior não existe no modelo atual.");
                Solid[] pieces = items[index].Split(axis, percent, pin, diameter, gap);
                items.RemoveAt(index);
                items.InsertRange(index, pieces);
            }
        }

        sealed class StampTile {
            public string Name;
            public int Width, Height;
            public byte[] Pixels;
            public sbyte[] Edits;
            public Dictionary<string, object> Settings;
            public Solid Solid;
            public Mesh Mesh;
        }

        static Solid SolidOf(StampTile tile) { return tile.Solid; }
        static Mesh MeshOf(StampTile tile) { return tile.Mesh; }

        void Change(object s, EventArgs e) { MarkDirty(); }
        void LiveChange(object s, EventArgs e) {
            // Stopping in every other case means unchecking live, or a clean or unstarted state,
            // cancels any pending regeneration.
            if (live.Checked && dirty && started) liveTimer.Start();
            else liveTimer.Stop();
        }
        /// <summary>
        /// In stamp batch mode the angle feeds regeneration rather than just rotating the viewer.
        /// </summary>
        void AngleChange(object s, EventArgs e) { if (!loading) { if (StampBatch) MarkDirty(); else viewer.Rotate((double)angle.Value); } }
        void PartChange(object s, EventArgs e) {
            if (adjusting) return;
            // In stamp batch mode entry 0 is the overview, so list index 3 focuses stamp 2.
            if (StampBatch) { if (parts.SelectedIndex == 0) ShowStampOverview(); else FocusStamp(parts.SelectedIndex - 1); } else RefreshView();
        }
        void BrushChange(object s, EventArgs e) { artwork.BrushMode = brush.SelectedIndex; }
        void BrushSize(object s, EventArgs e) { artwork.BrushRadius = (int)brushSize.Value; }
        void PinSwitch(object s, EventArgs e) { pinDiameter.Enabled = pinGap.Enabled = pin.Checked; }

        /// <summary>
        /// Stopping first makes the timer fire once per burst of edits, so UpdateMask runs only
        /// after input pauses.
        /// </summary>
        void FireBrush(object s, EventArgs e) { brushTimer.Stop(); UpdateMask(); }
        void FireText(object s, EventArgs e) { textTimer.Stop(); UpdateMask(); }

        // Só quando o usuário soltar o mouse.
        void FireLive(object s, EventArgs e) {
            liveTimer.Stop();
            // While any mouse button is held, the timer re-arms itself and keeps deferring
            // generation.
            if (autoApply && MouseButtons != MouseButtons.None) { liveTimer.Start(); return; }
            if (!generating && dirty && WantsAutoGeneration) GenerateModel(false);
        }

        void SaveBeforeClosing(object s, FormClosingEventArgs e) {
            converter.FlushConfig();
            if (activeProject == null) return;
            // Editor contents are flushed into history before the save so the saved project
            // includes the latest edits.
            try { FlushEditor(); CommitHistory(); SaveActiveProject(false); }
            catch (Exception error) {
                // Closing is cancelled unless the user picks Yes, and No is the default button.
                e.Cancel = MessageBox.Show(this,
                    "Não foi possível salvar o projeto. " + error.Message + "\n\nFechar mesmo assim?",
                    "BraveLix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes;
            }
        }

        /// <summary>
        /// Ongoing edits only schedule a history entry, while StrokeFinished commits immediately.
        /// </summary>
        void Edited(object s, EventArgs e) { ScheduleHistory(); }
        void EdgeBrushChanged(object s, EventArgs e) { ScheduleHistory(); }
        void StrokeSliding(object s, EventArgs e) { ScheduleHistory(); }
        void SelectionEdited(object s, EventArgs e) { ScheduleHistory(); }
        void LetteringEdited(object s, EventArgs e) { ScheduleHistory(); }
        void StrokeFinished(object s, EventArgs e) { CommitHistory(); }
        void SettingChanged(object s, EventArgs e) { ScheduleProjectSave(); }

        void AutoSave(object s, EventArgs e) {
            try { SaveActiveProject(false); }
            catch (Exception error) { Say("Falha ao salvar o projeto. " + error.Message); }
        }
        void Create(int type) { Run(delegate () { CreateProject(type); }); }
        void Open(string id) { Run(delegate () { OpenProject(id); }); }
        /// <summary>
        /// The home list is reloaded from the library so the deleted project disappears.
        /// </summary>
        void Delete(string id) { Run(delegate() { library.Delete(id); home.ShowProjects(library.List()); }); }
    }
}
