/*
 * Part of the main studio form that connects the editing controls to model generation, file
 * export, preset files and undo history. Edits flow through MarkDirty, which restarts the live
 * timer so regeneration is debounced. ReadArtworkGenerator and ReadImageConverter copy the current
 * control values into closures that turn images into masks and masks into solids. Control values
 * move to and from dictionaries through presetFields: CaptureControls writes them, and
 * PresetSetter and RestoreControls read them back for both JSON presets and the in-memory undo
 * stack. The loading and replaying flags keep restores and undo steps from being recorded as new
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

namespace BraveLix {
 sealed partial class Studio:Form {
  /// <summary>
  /// Measures each mesh's axis-aligned bounding box on X, Y and Z and prints the extents to one
  /// decimal place. For example, X running from -5 to 15 gives 20.0. Meshes with no vertices are
  /// skipped, so an empty mesh list gives an empty string.
  /// </summary>
  string PartSizes(){
   List<string>sizes=new List<string>();
   foreach(var m in meshes){
    if(m.Vertices.Count==0)continue;
    var min=m.Vertices.Min(v=>v.X);var max=m.Vertices.Max(v=>v.X);
    var minY=m.Vertices.Min(v=>v.Y);var maxY=m.Vertices.Max(v=>v.Y);
    var minZ=m.Vertices.Min(v=>v.Z);var maxZ=m.Vertices.Max(v=>v.Z);
    sizes.Add(Capitalize(m.Name)+": "+(max-min).ToString("0.0")+" × "+(maxY-minY).ToString("0.0")+" × "+(maxZ-minZ).ToString("0.0")+" mm");
   }
   return string.Join(" · ",sizes);
  }
  /// <summary>
  /// Only the first character is upper-cased, and null or empty input is returned unchanged.
  /// </summary>
  static string Capitalize(string value){
   return string.IsNullOrEmpty(value)?value:char.ToUpper(value[0])+value.Substring(1);
  }
  /// <summary>
  /// Committing before and after the clear makes the wipe its own undo step, so the earlier strokes
  /// can be brought back. Nothing happens when there is no edit buffer.
  /// </summary>
  void ClearBrush(){
   if(edits==null)return;
   CommitHistory();Array.Clear(edits,0,edits.Length);UpdateMask();CommitHistory();
  }
  /// <summary>
  /// Forces edit2D on only for this call, so MarkDirty switches to auto-apply. The finally block
  /// restores the previous flag even if MarkDirty throws.
  /// </summary>
  void MarkDirty2D(){
   var wasEditing=edit2D;
   edit2D=true;
   try{MarkDirty();}finally{edit2D=wasEditing;}
  }
  void In2D(Action action){
   var wasEditing=edit2D;
   edit2D=true;
   try{action();}finally{edit2D=wasEditing;}
  }
  /// <summary>
  /// True once auto-apply has been turned on, or after the first generation while live preview is
  /// checked.
  /// </summary>
  bool WantsAutoGeneration{get{return autoApply||(started&&live.Checked);}}
  /// <summary>
  /// Ignored while controls are being restored, so loading a preset does not count as an edit.
  /// Calling Stop and then Start on liveTimer restarts its interval, so a burst of changes leads to
  /// one regeneration after the last change. 2D edits switch on auto-apply unless an undo replay is
  /// running. Before the first generation, only the apply state is updated and no message is shown.
  /// </summary>
  void MarkDirty(){
   if(loading)return;
   revision++;dirty=true;
   if(edit2D&&!replaying)autoApply=true;
   if(autoApply){liveTimer.Stop();liveTimer.Start();UpdateApplyState();return;}
   if(!started){UpdateApplyState();return;}
   Say(live.Checked?"Atualizando a prévia com os novos ajustes…":"Alterações pendentes. Clique em Aplicar para atualizar o modelo 3D.");
   if(live.Checked){liveTimer.Stop();liveTimer.Start();}
  }
  /// <summary>
  /// Applies pending brush or text edits to the mask at once instead of waiting for their timers.
  /// Callers rely on this so they work on the current drawing.
  /// </summary>
  void FlushEditor(){
   if(!(brushTimer.Enabled||textTimer.Enabled))return;
   brushTimer.Stop();textTimer.Stop();UpdateMask();
  }
  /// <summary>
  /// Every setting is read into locals here, so the returned function works from this snapshot and
  /// ignores later control changes. Percentage controls are divided by 100 (80 becomes 0.8). Design
  /// width and length are passed as 0 when automatic design sizing is checked.
  /// </summary>
  Func<Mask,List<Solid>> ReadArtworkGenerator(bool modular=false,byte[] rgb=null,int colorWidth=0,int colorHeight=0){
   double face=(double)width.Value,baseValue=(double)baseHeight.Value,height=(double)detail.Value,stroke=(double)wall.Value,handleH=(double)gripHeight.Value,handleW=(double)gripDiameter.Value,top=(double)topWidth.Value/100,bottom=(double)bottomWidth.Value/100,round=(double)bevel.Value,thickness=(double)reliefWeight.Value,join=(double)handleJoin.Value/100,diskEdge=(double)baseRound.Value,x=(double)offsetX.Value,y=(double)offsetY.Value;
   bool stamp=kind.SelectedIndex==0,reflect=mirror.Checked,outline=stampStyle.SelectedIndex==1,rim=footRim.Checked;
   int handle=handleStyle.SelectedIndex,smoothing=(int)curve.Value;
   double lineSmooth=(double)lineCurve.Value;
   double designW=designAuto.Checked?0:(double)designWidthMm.Value,designL=designAuto.Checked?0:(double)designLengthMm.Value;
   CutterOptions cutterSettings=new CutterOptions{
    TipWidth=(double)tipWidth.Value,TipHeight=(double)tipHeight.Value,LipWidth=(double)lipWidth.Value,LipHeight=(double)lipHeight.Value,
    Smoothing=(double)bladeCurve.Value,Clearance=(double)ejectClearance.Value,Style=ejectStyle.SelectedIndex,StemHeight=(double)ejectStemHeight.Value,
    StemWidth=(double)ejectStemWidth.Value,GripWidth=(double)ejectGripWidth.Value,GripHeight=(double)ejectGripHeight.Value,
    PositionX=(double)ejectX.Value,PositionY=(double)ejectY.Value,MarkHeight=(double)ejectMarkHeight.Value,PlateHeight=(double)ejectBody.Value,
    FullDesign=ejectMarkStyle.SelectedIndex!=1,FillShapes=ejectMarkStyle.SelectedIndex==0,FaceDome=(double)ejectDome.Value
   };
   MoldOptions moldSettings=new MoldOptions{
    Profile=moldProfile.SelectedIndex,DraftAngle=(double)moldDraft.Value,Wick=moldWick.Checked,WickDiameter=(double)moldWickDiameter.Value,
    WickX=(double)moldWickX.Value,WickY=(double)moldWickY.Value,DetailDepth=(double)moldDetail.Value,Smoothing=(double)bladeCurve.Value,
    Silicone=moldType.SelectedIndex==1,SiliconeGap=(double)moldGap.Value,SiliconeCover=(double)moldCover.Value
   };
   // Mold mode is checked first. In modular mode the returned function ignores its mask argument
   // and uses the captured rgb buffer and its dimensions.
   bool mold=kind.SelectedIndex==MoldMode;
   if(mold)return image=>new List<Solid>{Solid.GenerateMold(image,face,baseValue,height,stroke,lineSmooth,moldSettings)};
   return image=>modular
     ?ModularCutter.Generate(rgb,colorWidth,colorHeight,face,baseValue,height,stroke,lineSmooth,cutterSettings)
     :Solid.Generate(image,face,baseValue,height,stroke,stamp,reflect,outline,handleH,handleW,handle,top,bottom,smoothing,round,
      thickness,join,diskEdge,rim,x,y,lineSmooth,cutterSettings,designW,designL);
  }
  /// <summary>
  /// The pipeline is: threshold the photo, smooth it, grow and then shrink by the same amount to
  /// close gaps, drop small specks, fill small holes, and finally thicken by the stroke weight. The
  /// hole limit is the larger of noise*4 and w*h/4000, with integer division. For example, noise 10
  /// on an 800×600 image gives max(40, 120) = 120.
  /// </summary>
  Func<byte[],int,int,int,Mask> ReadImageConverter(){
   int mode=conversion.SelectedIndex,level=(int)sensitivity.Value,blur=(int)smooth.Value,gaps=(int)closeGaps.Value,noise=(int)dust.Value,stroke=(int)weight.Value;bool inverse=invert.Checked;
   return (image,w,h,limiar)=>{
    var result=PhotoConversion.Convert(image,w,h,14,mode,level,limiar,inverse);
    result.Smooth(blur);
    if(gaps>0)result=result.Offset(gaps).Offset(-gaps);
    result.RemoveSmall(noise);
    if(noise>0)result.FillSmallHoles(Math.Max(noise*4,w*h/4000),2);
    return result.Offset(stroke);
   };
  }
  /// <summary>
  /// Installs a Windows Forms synchronization context on the current thread if one is not already
  /// active, so continuations posted to the context run on the UI message loop.
  /// </summary>
  static void EnsureUiContext(){
   if(SynchronizationContext.Current is WindowsFormsSynchronizationContext)return;
   SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
  }
  void Generate(){GenerateModel(true);}
  /// <summary>
  /// Removes characters that are not allowed in file names, then trims whitespace and dots. "A/B."
  /// becomes "AB". The fallback is returned when nothing is left.
  /// </summary>
  static string SafeName(string text,string fallback){
   var invalid=Path.GetInvalidFileNameChars();
   var name=new string(text.Where(c=>!invalid.Contains(c)).ToArray()).Trim().Trim('.');
   return name.Length>0?name:fallback;
  }
  string ModelFileName(){
   return kind.SelectedIndex==LetteringMode?SafeName(signName.Text,"letreiro"):projectName;
  }
  /// <summary>
  /// Converts every solid to a mesh. If any mesh is not closed, the whole batch is rejected and no
  /// partial list is returned.
  /// </summary>
  static List<Mesh> Build(IEnumerable<Solid> next){
   var items=next.Select(Mesh.From).ToList();
   if(items.Any(m=>!m.Closed()))throw new InvalidOperationException("O contorno deixou um encontro irregular na malha. Suavize ou retoque o desenho e gere novamente.");
   return items;
  }
  /// <summary>
  /// Pending editor changes are flushed first. The method then refuses while a generation is
  /// running, when there are no meshes, or when settings changed since the last generation.
  /// </summary>
  void EnsureReady(){
   FlushEditor();
   if(generating)throw new InvalidOperationException("Aguarde a geração terminar.");
   if(meshes.Count==0||dirty)throw new InvalidOperationException("Gere o modelo 3D com os ajustes atuais primeiro.");
  }
  /// <summary>
  /// The adjusting flag marks the repopulation so selection handlers can tell it apart from a user
  /// choice. Item 0 means all parts and mesh i sits at item i+1. The requested index is clamped to
  /// the last item, and RefreshView runs once at the end.
  /// </summary>
  void SetParts(int selected){
   adjusting=true;
   parts.Items.Clear();parts.Items.Add("Todas as peças");
   foreach(var mesh in meshes)parts.Items.Add(mesh.Name);
   parts.DropDownWidth=Math.Max(parts.Width,230);
   parts.SelectedIndex=Math.Min(selected,parts.Items.Count-1);
   adjusting=false;
   RefreshView();
  }
  /// <summary>
  /// In stamp-batch mode the pose is reset to identity and rotation to 0. The overview is shown
  /// when no stamp is focused. Selected index 0 becomes -1, which passes "all parts" to the viewer.
  /// </summary>
  void RefreshView(){
   viewer.StampOverview=StampBatch&&stampFocus<0;
   viewer.StampFocus=StampBatch?stampFocus:-1;
   viewer.SetPose(StampBatch?ModelPose.Identity:ReadPose());
   viewer.ShowMeshes(meshes,parts.SelectedIndex-1);viewer.Rotate(StampBatch?0:(double)angle.Value);
  }
  /// <summary>
  /// Exports either the selected part or every mesh. The dialog's own overwrite prompt is turned
  /// off because the real targets are derived afterwards, and one combined question covers all of
  /// them. A single mesh goes to the chosen name with its extension forced. Several meshes get
  /// name-part.ext in the same folder: "coracao.stl" with parts "a" and "b" becomes "coracao-a.stl"
  /// and "coracao-b.stl".
  /// </summary>
  void Save(){
   Run(()=>{
   EnsureReady();
   string ext=format.Text.ToLowerInvariant();
   List<Mesh> batch=parts.SelectedIndex>0?new List<Mesh>{meshes[parts.SelectedIndex-1]}:meshes;
   using(var save=new Forms.SaveFileDialog{
    Filter=format.Text+" (*."+ext+")|*."+ext,DefaultExt=ext,AddExtension=true,
    FileName=ModelFileName()+(batch.Count==1?"-"+batch[0].Name:"")+"."+ext,
    OverwritePrompt=false
   }){
   if(save.ShowDialog(this)!=Forms.DialogResult.OK)return;
   var original=Path.ChangeExtension(save.FileName,ext);
   var targets=batch.Select(m=>batch.Count==1?original:Path.Combine(Path.GetDirectoryName(original),Path.GetFileNameWithoutExtension(original)+"-"+m.Name+"."+ext)).ToArray();
   if(targets.Any(File.Exists)&&MessageBox.Show(this,"Substituir os arquivos existentes?","BraveLix",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=Forms.DialogResult.Yes)return;
   bool stamps=StampBatch;var placement=ReadPose();
   // Stamp meshes are written as they are, with angle 0. Other meshes get the current pose and
   // rotation angle.
   for(int i=0;i<targets.Length;i++)Export.Write(targets[i],stamps?batch[i]:placement.Apply(batch[i]),stamps?0:(double)angle.Value);
   Say(batch.Count+" arquivo(s) "+format.Text+" salvo(s) em "+Path.GetDirectoryName(original));
   }
  });}

  /// <summary>
  /// Returns a new list, posed the same way Save exports. It throws under the same conditions as
  /// EnsureReady.
  /// </summary>
  List<Mesh> BambuPieces(){
   EnsureReady();
   return StampBatch?meshes.ToList():meshes.Select(ReadPose().Apply).ToList();
  }

  /// <summary>
  /// A stored path is reused if it still exists. Otherwise the first "Bambu
  /// Studio\bambu-studio.exe" found under Program Files, Program Files (x86) or
  /// LocalApplicationData is used, and if none exists the user is asked to locate it. Returns false
  /// only when that dialog is cancelled.
  /// </summary>
  bool FindBambu(){
   if(!File.Exists(bambuPath)){
    var roots=new[]{
     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
    };
    bambuPath=roots.Where(path=>!string.IsNullOrEmpty(path)).Select(path=>Path.Combine(path,"Bambu Studio","bambu-studio.exe")).FirstOrDefault(File.Exists);
   }
   if(!File.Exists(bambuPath)){
    using(var open=new Forms.OpenFileDialog{Title="Localizar o Bambu Studio instalado",Filter="Bambu Studio|bambu-studio.exe",CheckFileExists=true}){
     if(open.ShowDialog(this)!=Forms.DialogResult.OK)return false;
     bambuPath=open.FileName;
    }
   }
   return true;
  }

  static void LaunchBambu(string executable,string path){
   LaunchBambu(executable,new[]{path});
  }

  /// <summary>
  /// Each path is wrapped in double quotes and the paths are joined with spaces. The process starts
  /// directly, without the shell, with the executable's folder as working directory.
  /// </summary>
  static void LaunchBambu(string executable,IEnumerable<string> paths){
   var argument=string.Join(" ",paths.Select(path=>"\""+path+"\""));
   Process.Start(new ProcessStartInfo(executable,argument){WorkingDirectory=Path.GetDirectoryName(executable),UseShellExecute=false});
  }
  void SavePreset(){
   Run(()=>{
   using(var save=new Forms.SaveFileDialog{Title="Salvar configurações do BraveLix",Filter="Configurações do BraveLix (*.json)|*.json",DefaultExt="json",FileName="Configuracao-BraveLix.json"}){
    if(save.ShowDialog(this)!=Forms.DialogResult.OK)return;
    SavePresetTo(save.FileName);
    Say("Configurações salvas. Esta configuração será usada na próxima abertura.");
   }
   });
  }
  /// <summary>
  /// Stores a decimal for numeric boxes, the selected index for combo boxes, a bool for check
  /// boxes, an int for track bars and Text for anything else. PresetSetter expects these same types
  /// when it reads the values back.
  /// </summary>
  Dictionary<string,object>CaptureControls(){
   var answer=new Dictionary<string,object>();
   foreach(var item in presetFields){
    var box=item.Value;
    if(box is NumericUpDown)answer[item.Key]=((NumericUpDown)box).Value;
    else if(box is ComboBox)answer[item.Key]=((ComboBox)box).SelectedIndex;
    else if(box is CheckBox)answer[item.Key]=((CheckBox)box).Checked;
    else if(box is TrackBar)answer[item.Key]=((TrackBar)box).Value;
    else answer[item.Key]=box.Text;
   }
   return answer;
  }
  /// <summary>
  /// The "bravelix" version 1 wrapper with values under "configuracoes" is the shape ApplyPreset
  /// checks for. The chosen file is skipped when its full path matches latestPreset, ignoring case,
  /// because that file is written next anyway.
  /// </summary>
  internal void SavePresetTo(string path){
   var root=new Dictionary<string,object>{{"bravelix",1},{"configuracoes",CaptureControls()}};
   var saved=new JavaScriptSerializer().Serialize(root);
   if(!string.Equals(Path.GetFullPath(path),Path.GetFullPath(latestPreset),StringComparison.OrdinalIgnoreCase))File.WriteAllText(path,saved);
   try{
    var directory=Path.GetDirectoryName(latestPreset);
    Directory.CreateDirectory(directory);
    // The auto-restore copy is written to a temporary file in the same folder and then swapped in
    // with Replace or Move, so a partly written latestPreset is never left behind. The finally
    // block removes the temporary file if the swap did not happen.
    var next=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");
    try{
     File.WriteAllText(next,saved);
     if(File.Exists(latestPreset))File.Replace(next,latestPreset,null);
     else File.Move(next,latestPreset);
    }finally{if(File.Exists(next))File.Delete(next);}
   }catch(IOException exception){
    // Only the auto-restore step can fail here, because the user's file has already been written,
    // so the message says the JSON was saved.
    throw new InvalidOperationException("O JSON foi salvo, mas o BraveLix não conseguiu registrar a restauração automática.",exception);
   }catch(UnauthorizedAccessException exception){
    throw new InvalidOperationException("O JSON foi salvo, mas o BraveLix não tem acesso à pasta de restauração automática.",exception);
   }
  }
  /// <summary>
  /// Startup restore never throws. Any failure only shows a message pointing to manual loading.
  /// </summary>
  void RestoreLatest(){
   if(!File.Exists(latestPreset))return;
   try{ApplyPreset(latestPreset);Say("Última configuração salva restaurada.");}
   catch(Exception){Say("A última configuração salva não pôde ser restaurada. Use Modelo → Carregar configurações.");}
  }
  void LoadPreset(){
   Run(()=>{
   using(var open=new Forms.OpenFileDialog{Title="Carregar configurações do BraveLix",Filter="Configurações do BraveLix (*.json)|*.json"}){
    if(open.ShowDialog(this)!=Forms.DialogResult.OK)return;
    // Committing on both sides of the load makes the whole preset one undoable step.
    CommitHistory();
    ApplyPreset(open.FileName);
    CommitHistory();
    Say("Configurações carregadas de "+Path.GetFileName(open.FileName)+".");
   }
   });
  }
  void ApplyPreset(string path){
   // Files over 1048576 bytes (1 MiB) are rejected before their text is read.
   if(new FileInfo(path).Length>1048576)throw new InvalidOperationException("O arquivo de configurações é grande demais.");
   var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
   object version,values;
   if(root==null||!root.TryGetValue("bravelix",out version)||!object.Equals(version,1)||!root.TryGetValue("configuracoes",out values)||!(values is Dictionary<string,object>))
    throw new InvalidOperationException("Escolha um arquivo de configurações salvo pelo BraveLix.");
   RestoreControls((Dictionary<string,object>)values);
   // Queues the caption text and then stops textTimer so UpdateMask can build the mask right away
   // instead of after the timer's delay.
   presetApplied=true;if(!string.IsNullOrWhiteSpace(caption.Text))QueueText();textTimer.Stop();UpdateMask();RefreshLettering();
   if(pixels==null&&kind.SelectedIndex==LetteringMode)MarkDirty();
  }
  /// <summary>
  /// Every setter is built, and every value converted, before any control changes. A bad value
  /// therefore throws before anything is applied. "modelo" and "diametro" are applied before the
  /// other fields, and an active project forces its own kind over the file's "modelo". Listed keys
  /// that are missing from the file get defaults; any other missing key leaves its control as it
  /// is. A missing "ejetor_altura" takes the file's "espessura_base", or the current base height if
  /// that is missing too.
  /// </summary>
  void RestoreControls(Dictionary<string,object> values){
   var actions=new List<Action>();
   foreach(var key in new[]{"modelo","diametro"}.Concat(presetFields.Keys.Where(key=>key!="modelo"&&key!="diametro")))
    if(key=="modelo"&&activeProject!=null)actions.Add(PresetSetter(presetFields[key],activeProject.Kind));
    else if(values.TryGetValue(key,out var value))actions.Add(PresetSetter(presetFields[key],value));
    else if(key=="letreiro_elevar_nome")actions.Add(PresetSetter(presetFields[key],0));
    else if(key=="ejetor_marca_tipo")actions.Add(PresetSetter(presetFields[key],1));
    else if(key=="ejetor_altura")actions.Add(PresetSetter(presetFields[key],values.ContainsKey("espessura_base")?values["espessura_base"]:baseHeight.Value));
    else if(key=="letreiro_inicial_z")actions.Add(PresetSetter(presetFields[key],0));
    else if(key=="desenho_auto"||key=="desenho_proporcao")actions.Add(PresetSetter(presetFields[key],true));
    else if(key=="ejetor_boleado")actions.Add(PresetSetter(presetFields[key],0));
    else if(key=="letreiro_cor_inicial")actions.Add(PresetSetter(presetFields[key],DefaultInitialColor));
    else if(key=="letreiro_cor_nome")actions.Add(PresetSetter(presetFields[key],DefaultNameColor));
    else if(key=="letreiro_objetos"||key=="letreiro_pinturas"||key=="stl_partes")actions.Add(PresetSetter(presetFields[key],""));

    else if(key=="stl_unir")actions.Add(PresetSetter(presetFields[key],true));

    else if(key=="stl_resolucao")actions.Add(PresetSetter(presetFields[key],0.3m));

    else if(key=="letreiro_objeto_encaixe")actions.Add(PresetSetter(presetFields[key],1.5));

    else if(key=="letreiro_objeto_espessura")actions.Add(PresetSetter(presetFields[key],3.0));

    else if(key=="letreiro_pintura_camada")actions.Add(PresetSetter(presetFields[key],0.8));
   // The setters read each control's Maximum when they run, so raising signInsert's limit to 60
   // first lets saved values up to 60 through unclamped. While loading is set, MarkDirty and
   // ScheduleHistory do nothing.
   loading=true;signInsert.Maximum=60;
   try{foreach(var action in actions)action();}finally{loading=false;}
  }
  /// <summary>
  /// Restarts the history timer so a burst of edits becomes one snapshot. Redo is disabled because
  /// the next commit drops the redo entries.
  /// </summary>
  void ScheduleHistory(){if(loading||replaying||presetFields==null)return;historyTimer.Stop();historyTimer.Start();undoButton.Enabled=true;redoButton.Enabled=false;}
  void CommitHistory(){
   historyTimer.Stop();if(replaying||presetFields==null)return;
   // Pixels and colors are stored by reference, while edits and cuts are copied. The edits buffer
   // is cleared in place elsewhere, so a shared reference would change past snapshots.
   var state=new EditState{Values=CaptureControls(),Pixels=pixels,Colors=imageColors,Edits=edits==null?null:(sbyte[])edits.Clone(),Width=imageW,Height=imageH,Title=projectName,Cuts=cuts.ToArray(),Generated=started,Preset=presetApplied};
   // When nothing changed, only the Generated flag of the current entry is refreshed and no new
   // step is added.
   if(historyIndex>=0&&state.SameAs(history[historyIndex])){history[historyIndex].Generated=started;}
   else{
    if(historyIndex+1<history.Count)history.RemoveRange(historyIndex+1,history.Count-historyIndex-1);
    history.Add(state);
    // The stack is capped at 35 entries. With 35 entries at index 34, adding one makes 36, drops
    // entry 0, and leaves the index at 34.
    if(history.Count>35)history.RemoveAt(0);
    historyIndex=history.Count-1;
    ScheduleProjectSave();
   }
   UpdateHistoryButtons();
  }

  void UpdateHistoryButtons(){undoButton.Enabled=historyIndex>0;redoButton.Enabled=historyIndex+1<history.Count;}
  void MoveHistory(int delta){
   // A pending debounced edit is committed first so undo does not skip it. Targets outside the
   // stack are ignored.
   FlushEditor();if(historyTimer.Enabled)CommitHistory();
   int target=historyIndex+delta;if(target<0||target>=history.Count)return;
   var state=history[target];bool generated=started||state.Generated;
   replaying=true;
   try{
    // Increasing revision and stopping the timers throws away any pending regeneration or editor
    // work that belongs to the state being left.
    revision++;queued=false;liveTimer.Stop();textTimer.Stop();brushTimer.Stop();
    // The edits are cloned again, so later brush work cannot change the stored snapshot.
    pixels=state.Pixels;imageColors=state.Colors;edits=state.Edits==null?null:(sbyte[])state.Edits.Clone();imageW=state.Width;imageH=state.Height;projectName=state.Title;presetApplied=state.Preset;
    RestoreControls(state.Values);
    cuts.Clear();cuts.AddRange(state.Cuts);
    textTimer.Stop();
    // The model is regenerated only if it existed now or in the snapshot, and the restored state
    // has input: both sign fields filled in lettering mode, or an image otherwise. If a generation
    // is already running, a new one is queued instead.
    bool ready=kind.SelectedIndex==LetteringMode?!string.IsNullOrWhiteSpace(signName.Text)&&!string.IsNullOrWhiteSpace(signInitial.Text):pixels!=null;
    started=generated&&ready;
    RefreshLettering();
    if(pixels==null){current=null;artwork.ClearMask();}else UpdateMask();
    solids.Clear();meshes.Clear();SetParts(0);dirty=true;
    if(started){if(generating)queued=true;else GenerateModel(false);}
    Say(delta<0?"Alteração desfeita.":"Alteração refeita.");
    historyIndex=target;
   }finally{replaying=false;UpdateHistoryButtons();ScheduleProjectSave();}
  }
  /// <summary>
  /// The value is converted right away with the invariant culture. The returned action clamps it to
  /// the control's range when it runs and cuts text to MaxLength. A null value throws, and any
  /// control that is not one of the four listed types must be a TextBox or the cast fails.
  /// </summary>
  static Action PresetSetter(Control control,object value){
   if(value==null)throw new InvalidOperationException("O arquivo contém um valor de configuração vazio.");
   if(control is NumericUpDown){
    var number=(NumericUpDown)control;var selected=Convert.ToDecimal(value,CultureInfo.InvariantCulture);
    return()=>number.Value=Math.Max(number.Minimum,Math.Min(number.Maximum,selected));
   }
   if(control is ComboBox){
    var pick=(ComboBox)control;var selected=Convert.ToInt32(value,CultureInfo.InvariantCulture);
    return()=>pick.SelectedIndex=Math.Max(0,Math.Min(pick.Items.Count-1,selected));
   }
   if(control is CheckBox){
    var selected=Convert.ToBoolean(value,CultureInfo.InvariantCulture);
    return()=>((CheckBox)control).Checked=selected;
   }
   if(control is TrackBar){
    var slide=(TrackBar)control;var selected=Convert.ToInt32(value,CultureInfo.InvariantCulture);
    return()=>slide.Value=Math.Max(slide.Minimum,Math.Min(slide.Maximum,selected));
   }
   var box=(TextBox)control;var text=Convert.ToString(value,CultureInfo.InvariantCulture);
   return()=>box.Text=text.Substring(0,Math.Min(box.MaxLength,text.Length));
  }
 }
}
