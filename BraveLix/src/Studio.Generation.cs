/*
 * Runs the form's long operations: regenerating the model, splitting one part with a cut,
 * exporting a stamp's three components and slicing through Bambu Studio. Each one reads form state
 * on the UI thread, runs the heavy work in Task.Run behind a GenerationProgress dialog, and then
 * applies the result back on the UI thread. Generation and splitting share the generating, queued
 * and revision fields. A request that arrives while one is busy is dropped or queued, and a result
 * whose revision no longer matches is thrown away. Export and slicing use their own busy flags,
 * which are cleared in finally.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraveLix
{
    sealed partial class Studio : Form
    {
        /// <summary>
        /// A manual call shows the progress dialog and, if a run is already going, is queued for
        /// later. An automatic call that arrives during a run is dropped.
        /// </summary>
        async void GenerateModel(bool manual)
        {
            EnsureUiContext();
            // A queued request is picked up in the finally block below, which reruns Generate once
            // the current run ends.
            if (generating) { if (manual) queued = true; return; }
            autoApply = false;
            if (StampBatch) { GenerateStampMosaic(manual); return; }
            FlushEditor();
            // Lettering reads form fields; the other kinds use the edited image.
            bool sign = kind.SelectedIndex == LetteringMode;
            LetteringSettings lettering = sign ? ReadLettering() : null;
            if (sign && (string.IsNullOrWhiteSpace(lettering.Name) || string.IsNullOrWhiteSpace(lettering.Initial)))
            {
                Say("Preencha o nome e a inicial para gerar o letreiro.");
                return;
            }
            if (!sign && current == null) { Say("Abra uma imagem ou selecione Letreiro para começar."); return; }
            liveTimer.Stop();
            // The camera is reset only when no meshes existed before, so only the first model is
            // framed. The revision captured here is compared after the await to spot edits made
            // meanwhile.
            bool shouldFrame = meshes.Count == 0; int part = parts.SelectedIndex, revision = this.revision; bool illustration = kind.SelectedIndex == ModularMode;
            // These values are captured now so the background task uses them rather than reading
            // the fields after later edits.
            byte[] generationColors = imageColors; int width = imageW, height = imageH;
            if (illustration && generationColors == null) { Say("Importe uma ilustração colorida para gerar os cortadores."); return; } // cutters need a colour illustration
            // Only the plain image mode needs a copy of the mask. cuts.ToArray takes a snapshot,
            // so cuts added during the run do not affect it.
            Mask mask = sign || illustration ? null : current.Copy(); var buildArtwork = ReadArtworkGenerator(illustration, generationColors, width, height); var operations = cuts.ToArray();
            // dirty stays true until a result is actually applied below.
            started = generating = true; dirty = true; UpdateApplyState();
            using (var dialog = new GenerationProgress(manual ? "Gerando modelo 3D" : "Atualizando prévia 3D"))
            {
                if (manual) dialog.Show(this);
                // Progress posts reports back to the UI thread. The IsDisposed check covers
                // reports that arrive after the using block has disposed the dialog.
                var progress = new Progress<Tuple<int, string>>(step => { if (!dialog.IsDisposed) dialog.Step(step.Item1, step.Item2); });
                try
                {
                    var result = await Task.Run(() =>
                    {
                        var artwork = sign ? Lettering.Generate(lettering) : buildArtwork(mask);
                        ((IProgress<Tuple<int, string>>)progress).Report(Tuple.Create(30, "Construindo a superfície…"));
                        // Every recorded cut is replayed in order on the new artwork, so earlier
                        // splits survive a regeneration.
                        foreach (CutSetting operation in operations) operation.Apply(artwork);
                        var pieces = Build(artwork);
                        // A lettering name piece that is not connected cannot be printed as one
                        // part. The exception message reaches the user through Say in the catch.
                        if (sign && pieces.Any(piece => piece.Name == "nome" && !piece.Connected()))
                            throw new InvalidOperationException("O nome tem traços finos demais para unir nesta escala. Aumente seu tamanho ou escolha uma fonte mais encorpada.");
                        ((IProgress<Tuple<int, string>>)progress).Report(Tuple.Create(90, "Preparando a prévia…"));
                        return Tuple.Create(artwork, pieces);
                    });
                    // If the revision changed during the await, the result is stale and is
                    // discarded. The finally block decides whether to run again.
                    if (IsDisposed || revision != this.revision) return;
                    solids = result.Item1; meshes = result.Item2; dirty = false; ShowDesignSize();
                    if (!historyTimer.Enabled && historyIndex >= 0) history[historyIndex].Generated = true;
                    SetParts(part); if (shouldFrame) viewer.ResetView();
                    // The title is replaced only while it is still the default "<kind> sem
                    // título", so a title the user typed is kept.
                    if (sign && activeProject != null && projectTitle.Text == ProjectLibrary.Kinds[activeProject.Kind] + " sem título") projectTitle.Text = lettering.Name.Trim();
                    ScheduleProjectSave();
                    Say(meshes.Count + " peça(s) prontas para exportar. " + PartSizes());
                }
                catch (Exception exception) { if (!IsDisposed && revision == this.revision) Say(exception.Message); }
                finally
                {
                    generating = false;
                    if (!IsDisposed) UpdateApplyState();
                    // Another run starts if a manual request was queued, or if edits arrived
                    // during this run, the model is still dirty and automatic generation is
                    // wanted.
                    if (!IsDisposed && (queued || (revision != this.revision && dirty && WantsAutoGeneration)))
                    {
                        bool rerun = queued; queued = false;
                        // BeginInvoke makes the queued run start after this call unwinds. The
                        // automatic case only restarts liveTimer.
                        if (rerun) BeginInvoke(new Action(Generate)); else liveTimer.Start();
                    }
                }
            }
        }

        async void SplitSelectedAsync()
        {
            EnsureUiContext();
            try
            {
                EnsureReady(); if (StampBatch) throw new InvalidOperationException("Para dividir com pino, use um projeto com um único carimbo.");
                // Entries in parts sit one index past their solid. When nothing specific is
                // selected and there is a single solid, that solid is cut.
                int source = parts.SelectedIndex - 1; if (source < 0 && solids.Count == 1) source = 0;
                if (source < 0) throw new InvalidOperationException("Selecione a peça ativa que deseja cortar.");
                // No part is split once the project already holds 12.
                if (solids.Count >= 12) throw new InvalidOperationException("Este projeto já tem 12 peças. Exporte as peças atuais.");
                var original = solids[source];
                if (kind.SelectedIndex == LetteringMode && original.Name == "nome") throw new InvalidOperationException("O nome do letreiro é uma peça única. Selecione a inicial para dividir.");
                // Axis index 0 passes true as the second argument.
                var operation = new CutSetting(original.Name, axis.SelectedIndex == 0, (double)cutPosition.Value, pin.Checked, (double)pinDiameter.Value, (double)pinGap.Value);
                // Setting generating makes GenerateModel queue instead of running alongside the
                // cut.
                int revision = this.revision; generating = true;
                try
                {
                    using (var dialog = new GenerationProgress("Cortando modelo 3D"))
                    {
                        dialog.Step(25, "Separando a peça e gerando as superfícies…"); dialog.Show(this);
                        // The cut is applied to a list holding only the selected solid, and meshes
                        // are built for the pieces it yields.
                        var result = await Task.Run(() => { var pieces = new List<Solid> { original }; operation.Apply(pieces); return Tuple.Create(pieces, Build(pieces)); });
                        if (IsDisposed || revision != this.revision) return;
                        CommitHistory();
                        // Recording the cut lets GenerateModel replay it on every regeneration.
                        cuts.Add(operation);
                        // The pieces replace the source at its own position, which keeps solids
                        // and meshes aligned by index. For example, A,B,C with B cut becomes
                        // A,B1,B2,C.
                        solids.RemoveAt(source); solids.InsertRange(source, result.Item1);
                        meshes.RemoveAt(source); meshes.InsertRange(source, result.Item2);
                        // source + 1 selects the first new piece in the parts list.
                        SetParts(source + 1); CommitHistory();
                        Say("Corte concluído. Selecione uma metade para inspecionar ou exportar.");
                    }
                }
                finally
                {
                    generating = false;
                    if (!IsDisposed) UpdateApplyState();
                    if (!IsDisposed)
                    {
                        // This uses the same rerun rule as GenerateModel: a queued manual request
                        // wins, otherwise the live timer restarts when a stale, dirty model still
                        // wants automatic generation.
                        if (queued) { queued = false; BeginInvoke(new Action(Generate)); }
                        else if (revision != this.revision && dirty && WantsAutoGeneration) liveTimer.Start();
                    }
                }
            }
            catch (Exception exception) { if (!IsDisposed) Say(exception.Message); }
        }
        public async void ExportComponentsAsync()
        {
            // A second call while an export is running is ignored.
            if (exportingComponents) return;
            try
            {
                EnsureReady();
                // Only a single solid with a nonzero HandleTop can be exported this way.
                if (solids.Count != 1 || solids[0].HandleTop == 0) throw new InvalidOperationException("Gere um carimbo sem cortes para exportar desenho, base e cabo.");
                var source = solids[0]; string ext = format.Text.ToLowerInvariant(); double rotation = (double)angle.Value;
                var placement = ReadPose();
                string[] paths;
                using (var dialog = new System.Windows.Forms.SaveFileDialog { Title = "Escolha o nome para os três componentes", Filter = format.Text + " (*." + ext + ")|*." + ext, DefaultExt = ext, AddExtension = true, OverwritePrompt = false, FileName = projectName + "." + ext })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    string prefix = Path.Combine(Path.GetDirectoryName(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName));
                    // Choosing carimbo.stl gives carimbo-desenho.stl, carimbo-base.stl and
                    // carimbo-cabo.stl.
                    paths = new[] { "desenho", "base", "cabo" }.Select(name => prefix + "-" + name + "." + ext).ToArray();
                    // The dialog's own overwrite prompt is off because the chosen name itself is
                    // never written. One question covers all three files.
                    if (paths.Any(File.Exists) && MessageBox.Show(this, "Substituir os arquivos existentes?", "BraveLix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
                // If the user cancels before this line, the finally block still clears the flag.
                exportingComponents = true;
                using (var busy = new GenerationProgress("Exportando componentes"))
                {
                    busy.Step(20, "Gerando desenho, base e cabo…"); busy.Show(this);
                    await Task.Run(() =>
                    {
                        var exported = Build(source.Components());
                        // The i-th built component is written to the i-th path, posed by placement
                        // and rotated by rotation.
                        for (int i = 0; i < exported.Count; i++) Export.Write(paths[i], placement.Apply(exported[i]), rotation);
                    });
                }
                if (!IsDisposed) Say("Desenho, base e cabo exportados em três arquivos.");
            }
            catch (Exception exception) { if (!IsDisposed) Say(exception.Message); }
            finally { exportingComponents = false; }
        }

        public async void BambuSliceAsync()
        {
            // Only one slicing job runs at a time. Another request just reports that slicing is
            // already in progress.
            if (slicing) { Say("O Bambu Studio está fatiando o projeto."); return; }
            try
            {
                // Pieces are read before searching for Bambu Studio, so an error from BambuPieces
                // is reported first.
                var pieces = BambuPieces();
                if (!FindBambu()) return;
                if (StampBatch) { await ExportStampPlates(pieces); return; }
                string output;
                using (var save = new System.Windows.Forms.SaveFileDialog {
                    Title = "Salvar projeto fatiado para Bambu Lab P1S",
                    Filter = "Projeto fatiado (*.gcode.3mf)|*.gcode.3mf",
                    DefaultExt = "gcode.3mf",
                    FileName = ModelFileName() + ".gcode.3mf" })
                {
                    if (save.ShowDialog(this) != DialogResult.OK) return;
                    output = save.FileName;
                    // The save is refused unless the name keeps the double .gcode.3mf suffix.
                    if (!output.EndsWith(".gcode.3mf", StringComparison.OrdinalIgnoreCase)) { Say("Use o sufixo .gcode.3mf para salvar o projeto fatiado."); return; }
                }
                // UI values are copied into locals because the slice runs on a background thread.
                string executable = bambuPath;
                // Plate index 0 selects the textured PEI plate; any other index selects the high
                // temperature plate.
                string bed = plate.SelectedIndex == 0 ? "Textured PEI Plate" : "High Temp Plate"; double rotation = (double)angle.Value;
                bool bambuAbs = abs.SelectedIndex == 1, supports = printSupports.Checked;
                slicing = true;
                using (var work = new GenerationProgress("Fatiando para Bambu Lab P1S"))
                {
                    work.Step(15, "Bico de 0,4 mm · ABS · aguardando o Bambu Studio…"); work.Show(this);
                    await Task.Run(() => BambuSlice.Create(executable, output, pieces, rotation, bambuAbs, bed, supports));
                }
                if (IsDisposed) return;
                Say("Projeto fatiado e salvo. Confira a placa no Bambu Studio antes de enviar à impressora.");
                // Bambu Studio is launched on the output only after slicing succeeded and the form
                // is still open.
                LaunchBambu(executable, output);
            }
            catch (Exception exception) { if (!IsDisposed) Say(exception.Message); }
            finally { slicing = false; }
        }
    }
}
