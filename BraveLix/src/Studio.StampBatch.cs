/*
 * Builds stamp-tile meshes off the UI thread and slices finished meshes into per-stamp Bambu
 * Studio plates, showing a non-activating progress window during both. GenerateStampMosaic reads
 * each tile's inputs by loading its saved settings into the shared form controls, then restores
 * the displayed controls before the background build. Results are applied only if the form is open
 * and revision has not changed. BambuSlice resolves the installed machine, process and filament
 * profiles through their inherits chains, writes them and the meshes into a temporary folder, runs
 * the slicer executable and checks the produced 3MF before copying it out.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace BraveLix
{
    internal sealed partial class Studio : Form
    {
        /// <summary>
        /// Generates every tile that has no mesh yet, and tiles that already have a mesh keep it.
        /// manual decides whether the progress dialog is shown, whether focus is reset, and whether
        /// the overview opens at the end.
        /// </summary>
        private async void GenerateStampMosaic(bool manual)
        {
            EnsureUiContext();

            FlushEditor();
            SaveStampEditor();
            // The current control values are captured so they can be put back after each tile's
            // settings are loaded into the same controls.
            var displayed = CaptureControls();
            // An array copy is used so results are written back by index to the same tiles even if
            // stampTiles changes during the await.
            var targets = stampTiles.ToArray();
            var inputs = new List<Tuple<Mask, Func<Mask, List<Solid>>, ModelPose, double>>();
            // If reading any tile fails, the message is shown and nothing is generated; the
            // finally restores the displayed controls in both cases.
            try
            {
                foreach (var target in targets)
                {
                    // A null entry keeps inputs aligned with targets by index; the worker passes
                    // it through as null and the apply loop skips it.
                    if (target.Mesh != null) { inputs.Add(null); continue; }
                    // The readers below take their values from the controls, so loading this
                    // tile's settings first makes them read this tile.
                    RestoreControls(target.Settings);
                    inputs.Add(Tuple.Create(
                    StampMask(target),
                    ReadArtworkGenerator(false, null, 0, 0),
                    ReadPose(), (double)angle.Value));
                }
            }
            catch (Exception error) { Say(error.Message); return; }
            finally { RestoreControls(displayed); }

            liveTimer.Stop();
            // Snapshot of revision: if it differs when the build finishes, the results are dropped
            // and no overview is shown.
            var issued = revision;
            generating = started = true; dirty = true;
            var dialog = new GenerationProgress("Gerando mosaico de carimbos");
            if (manual) dialog.Show(this);
            // Progress<T> posts each report to the context it was created on, here the UI thread;
            // the IsDisposed check covers reports arriving after the dialog is disposed.
            var reporter = new Progress<Tuple<int, string>>(step =>
            {
                if (!dialog.IsDisposed) dialog.Step(step.Item1, step.Item2);
            });
            try
            {
                // All tiles are built one after another in a single background task; one failing
                // tile throws out of the whole Select, so no result is applied.
                var result = await Task.Run(() => inputs.Select(input =>
                    input == null ? null : BuildStampTile(input.Item1, input.Item2, input.Item3, input.Item4, reporter)).ToList());
                if (IsDisposed || revision != issued) return;
                for (var i = 0; i < targets.Length; i++)
                {
                    if (result[i] == null) continue;
                    // The mesh takes the tile's name, which ExportStampPlates and WriteParts use
                    // in file names.
                    targets[i].Solid = result[i].Item1; targets[i].Mesh = result[i].Item2; targets[i].Mesh.Name = targets[i].Name;
                }
                // Rebuilt from all tiles, including those not regenerated, so both lists stay
                // parallel to the tiles by index.
                solids = targets.Select(tile => tile.Solid).ToList();
                meshes = targets.Select(tile => tile.Mesh).ToList();
                dirty = false;
                if (manual) stampFocus = -1;
                // SetParts gets stampFocus + 1: a manual run's focus of -1 gives 0, a focus of 2
                // gives 3.
                SetParts(stampFocus + 1); RefreshStampChrome(); viewer.ResetView(); ScheduleProjectSave();
                Say(targets.Length + " carimbos gerados. Clique em um carimbo para editar.");
            }
            catch (Exception error) { if (!IsDisposed && revision == issued) Say(error.Message); }
            finally
            {
                generating = false;
                if (!IsDisposed) UpdateApplyState();
                // A generate request queued during this run starts through BeginInvoke after
                // generating is cleared; otherwise, if revision moved and auto generation is
                // wanted, the live timer restarts.
                if (!IsDisposed && queued)
                {
                    queued = false;
                    BeginInvoke((Action)Generate);
                }
                else if (!IsDisposed && issued != revision && WantsAutoGeneration) liveTimer.Start();
                dialog.Dispose();
            }
            // dirty is cleared only on the apply path, so the overview opens only when this manual
            // run's results were applied.
            if (!IsDisposed && manual && revision == issued && !dirty) ShowStampOverview();
        }

        /// <summary>
        /// Runs on a worker thread: builds one tile's solid, turns it into a checked mesh and
        /// bakes the tile's pose and angle into it.
        /// </summary>
        private static Tuple<Solid, Mesh> BuildStampTile(Mask mask, Func<Mask, List<Solid>> generator, ModelPose pose, double angle,
            IProgress<Tuple<int, string>> reporter)
        {
            reporter.Report(Tuple.Create(35, "Gerando o relevo do carimbo…"));
            // Single() throws unless the generator returns exactly one solid; the exception
            // reaches GenerateStampMosaic's catch.
            var solid = generator(mask).Single();
            reporter.Report(Tuple.Create(75, "Montando a malha de " + solid.Name + "…"));
            return Tuple.Create(solid, StampPlacement(Build(new[] { solid }).Single(), pose, angle));
        }

        /// <summary>
        /// Slices each piece into its own .gcode.3mf inside a new subfolder of the chosen folder; a
        /// failing piece is recorded and the rest continue.
        /// </summary>
        private async Task ExportStampPlates(List<Mesh> pieces)
        {
            string folder;
            using (var picker = new FolderBrowserDialog { Description = "Escolha onde salvar uma placa fatiada por carimbo" })
            {
                if (picker.ShowDialog(this) != WinForms.DialogResult.OK) return;
                // Eight hex characters of a new GUID give each export its own subfolder name.
                folder = Path.Combine(picker.SelectedPath, "BraveLix-placas-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            }
            // Control values are copied into locals before Task.Run so the worker reads no
            // controls.
            var executable = bambuPath;
            // Plate index 0 selects the textured PEI bed and any other index the high-temp plate;
            // abs index 1 selects the Bambu ABS filament profile.
            var bed = plate.SelectedIndex == 0 ? "Textured PEI Plate" : "High Temp Plate";
            var bambuAbs = abs.SelectedIndex == 1;
            var supports = printSupports.Checked;
            var failures = new List<string>();
            slicing = true;
            var dialog = new GenerationProgress("Fatiando as placas de carimbos");
            try
            {
                dialog.Show(this);
                IProgress<Tuple<int, string>> reporter = new Progress<Tuple<int, string>>(step =>
                {
                    if (!dialog.IsDisposed) dialog.Step(step.Item1, step.Item2);
                });
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(folder);
                    for (var i = 0; i < pieces.Count; i++)
                    {
                        var model = pieces[i];
                        // Reports the share done before this piece: with 4 pieces it reports 0,
                        // 25, 50 and 75.
                        reporter.Report(Tuple.Create(i * 100 / pieces.Count,
                            "Placa " + (i + 1) + " de " + pieces.Count));
                        try { BambuSlice.Create(executable, Path.Combine(folder, model.Name + ".gcode.3mf"), model, 0, bambuAbs, bed, supports); }
                        catch (Exception pieceError) { failures.Add(model.Name + ": " + pieceError.Message); }
                    }
                    // falhas.txt is written only when something failed, one line per failed piece.
                    if (failures.Count > 0)
                        File.WriteAllLines(Path.Combine(folder, "falhas.txt"), failures);
                });
            }
            finally
            {
                // The dialog is disposed even when the worker throws, for example if the folder
                // cannot be created; that exception then reaches the caller.
                dialog.Dispose();
            }
            if (IsDisposed) return;
            Say((pieces.Count - failures.Count) + " placa(s) fatiada(s) em " + folder);
            MessageBox.Show(this, (pieces.Count - failures.Count) + " placa(s) fatiada(s)." +
                (failures.Count > 0 ? "\nConsulte falhas.txt." : "") + "\n" + folder,
                "Carimbos · Bambu Studio");
        }
    }

    // Janela de andamento sem foco, dentro do mesmo estilo: exibe os passos
    // de gerar/fatiar sem roubar a fluidez do editor e sem interromper o fluxo.
    internal sealed class GenerationProgress : Form
    {
        /// <summary>
        /// Returning true lets the window appear without taking focus from the owner.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        private readonly Label stage = new Label { AutoSize = true,
            ForeColor = StarTheme.Text, Font = StarTheme.Body };
        /// <summary>
        /// Width 298 plus the 16-pixel left inset leaves 18 pixels to the right in the 332-wide
        /// client area.
        /// </summary>
        private readonly ProgressBar progress = new ProgressBar { Width = 298, Height = 12,
            Style = ProgressBarStyle.Continuous };

        public GenerationProgress(string title)
        {
            Text = title;
            ClientSize = new Size(332, 92);
            BackColor = StarTheme.Surface;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            stage.Location = new Point(16, 18);
            progress.Location = new Point(16, 53);
            Controls.Add(stage); Controls.Add(progress);
            Step(8, "Preparando o desenho…");
        }

        /// <summary>
        /// ProgressBar.Value throws outside Minimum..Maximum, 0..100 by default, so callers pass
        /// values in that range.
        /// </summary>
        public void Step(int value, string message)
        {
            stage.Text = message; progress.Value = value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var owner = Owner ?? ActiveForm;
            // Centres on the owner or active form unless there is none, it is this window, or it
            // is minimized; then the working area of the screen under the cursor is used. An area
            // 1000 wide and a window 340 wide give Left = area.Left + 330.
            var area = owner != null && !ReferenceEquals(owner, this)
                && owner.WindowState != FormWindowState.Minimized
                ? owner.Bounds : Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(area.Left + (area.Width - Width) / 2,
                area.Top + (area.Height - Height) / 2);
        }
    }

    internal static class BambuSlice
    {
        /// <summary>
        /// Double quotes keep a path with spaces as one command-line argument.
        /// </summary>
        private static string Quote(string value) { return "\"" + value + "\""; }

        public static void Create(string executable, string output, Mesh model, double rotation,
            bool bambuAbs, string bed, bool supports)
        {
            Create(executable, output, new[] { model }, rotation, bambuAbs, bed, supports);
        }

        /// <summary>
        /// Writes each mesh as STL with a two-digit 1-based prefix, so the third mesh named Lua
        /// becomes 03-Lua.stl and equal names get distinct files. Throws when there are no models.
        /// </summary>
        internal static string[] WriteParts(string directory, IList<Mesh> models, double rotation)
        {
            if (models.Count == 0) throw new InvalidOperationException("Gere o modelo antes de abrir no Bambu Studio.");
            Directory.CreateDirectory(directory);
            var paths = new string[models.Count];
            for (var i = 0; i < models.Count; i++)
            {
                paths[i] = Path.Combine(directory, (i + 1).ToString("00") + "-" + models[i].Name + ".stl");
                Export.Write(paths[i], models[i], rotation);
            }
            return paths;
        }

        public static void Create(string executable, string output, IList<Mesh> models, double rotation,
            bool bambuAbs, string bed, bool supports)
        {
            var root = Path.GetDirectoryName(executable);
            // Profiles are looked up beside the executable under resources/profiles/BBL.
            var profiles = Path.Combine(root, "resources", "profiles", "BBL");
            var json = new JavaScriptSerializer();
            var printer = Profile(json, Path.Combine(profiles, "machine"), "Bambu Lab P1S 0.4 nozzle", 0);
            // The process profile is named by the printer's default_print_profile; if that key is
            // missing the dictionary indexer throws KeyNotFoundException.
            var process = Profile(json, Path.Combine(profiles, "process"), (string)printer["default_print_profile"], 0);
            var filament = Profile(json, Path.Combine(profiles, "filament"),
                bambuAbs ? "Bambu ABS @BBL P1S 0.4 nozzle" : "Generic ABS", 0);
            // Set after inheritance is merged, so it overrides any inherited enable_support value.
            process["enable_support"] = supports ? "1" : "0";
            // A new temporary folder per call keeps repeated slices apart; it is emptied and
            // removed in finally.
            var folder = Path.Combine(Path.GetTempPath(), "BraveLix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var machinePath = WriteProfile(folder, "machine.json", json, printer);
                var processPath = WriteProfile(folder, "process.json", json, process);
                var filamentPath = WriteProfile(folder, "filament.json", json, filament);
                var sliced = Path.Combine(folder, "bravelix.gcode.3mf");
                var parts = string.Join(" ", WriteParts(folder, models, rotation).Select(Quote));
                // Machine and process settings share one quoted argument separated by a semicolon;
                // the exported 3MF name is relative to --outputdir, which is why sliced points
                // into folder.
                var arguments = "--slice 0 --arrange 1 --debug 2 --curr-bed-type " + Quote(bed)
                              + " --load-settings " + Quote(machinePath + ";" + processPath)
                              + " --load-filaments " + Quote(filamentPath)
                              + " --outputdir " + Quote(folder)
                              + " --export-3mf bravelix.gcode.3mf " + parts;
                using (var slicer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable, arguments)
                {
                    WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                }))
                {
                    // Waits up to 300000 ms, five minutes; on timeout the process is killed and an
                    // error is thrown.
                    if (!slicer.WaitForExit(300000)) { slicer.Kill(); throw new InvalidOperationException("O Bambu Studio excedeu o tempo de fatiamento. Abra o STL no Bambu Studio para tentar novamente."); }
                    // A nonzero exit code and a missing output file both count as failure.
                    if (slicer.ExitCode != 0 || !File.Exists(sliced))
                        throw new InvalidOperationException("O Bambu Studio não concluiu o fatiamento (código " + slicer.ExitCode + "). Confira se todas as peças cabem na mesa.");
                }
                // The 3MF is a zip archive; it must hold at least one non-empty entry ending in
                // .gcode, compared case-insensitively.
                using (var stream = File.OpenRead(sliced))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    if (!archive.Entries.Any(entry => entry.FullName.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase) && entry.Length > 0))
                        throw new InvalidOperationException("O projeto gerado não contém uma placa fatiada.");
                // Copied with overwrite before the temporary folder is deleted.
                File.Copy(sliced, output, true);
            }
            finally
            {
                try
                {
                    // Only top-level files are deleted before the folder; IO and access errors are
                    // swallowed so cleanup cannot replace the slicing result or exception.
                    foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
                    Directory.Delete(folder);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Merges a profile over its inherits chain: the parent resolves first, this profile's keys
        /// overwrite it, and inherits itself is dropped. A child {inherits: base, a: 2} over base
        /// {a: 1, b: 3} gives {a: 2, b: 3}. Depth 15 stops cycles and overly deep chains.
        /// </summary>
        private static Dictionary<string, object> Profile(JavaScriptSerializer json, string folder,
            string name, int depth)
        {
            if (depth >= 15) throw new InvalidOperationException("O perfil instalado no Bambu Studio tem uma herança inválida.");
            // Requiring the name to equal its own file name rejects names with directory parts, so
            // lookups stay in folder.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name)
                throw new InvalidOperationException("O nome do perfil do Bambu Studio é inválido.");
            var path = Path.Combine(folder, name + ".json");
            if (!File.Exists(path)) throw new InvalidOperationException("Perfil ausente no Bambu Studio: " + name + ".");
            var current = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            object parent;
            // A non-string or blank inherits value is treated as no parent.
            var merged = current.TryGetValue("inherits", out parent) && !string.IsNullOrWhiteSpace(parent as string)
                ? Profile(json, folder, (string)parent, depth + 1) : new Dictionary<string, object>();
            foreach (var pair in current) if (pair.Key != "inherits") merged[pair.Key] = pair.Value;
            return merged;
        }

        private static string WriteProfile(string folder, string name, JavaScriptSerializer json,
            Dictionary<string, object> profile)
        {
            var path = Path.Combine(folder, name);
            // UTF8Encoding(false) writes the JSON without a byte-order mark.
            File.WriteAllText(path, json.Serialize(profile), new UTF8Encoding(false));
            return path;
        }
    }
}
