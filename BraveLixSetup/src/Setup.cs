/*
 * Installs, updates and removes a per-user copy of the application from a single executable that
 * carries the main program as a gzip-compressed embedded resource. Main picks the mode from its
 * arguments. With no recognised flag it runs the interactive install. "--atualizar" waits for the
 * calling process to exit and then reinstalls. "--uninstall" copies this executable to the temp
 * folder and starts that copy with "--remove" and its own process id, so the copy can delete the
 * installed files once the original has exited. Install also leaves a copy of this setup
 * executable beside the program, and Register's uninstall entry points back to that copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Forms;

namespace BraveLixSetup {
internal static class Setup {
 const string Product="BraveLix";
 const string UninstallKey="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BraveLix";
 const string InstallerFile="Desinstalar-BraveLix.exe";
 /// <summary>
 /// Lies under the user's local application data, so the files, the Start menu link and the HKCU
 /// registry key all stay within the current account.
 /// </summary>
 static readonly string InstallFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","BraveLix");
 static readonly string StartShortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"BraveLix.lnk");
 static readonly string Executable=Application.ExecutablePath;
 [STAThread]
 static int Main(string[] args){
  Application.EnableVisualStyles();
  try{
   if(args.Length==1&&args[0]=="--uninstall")return BeginUninstall();
   if(args.Length==2&&args[0]=="--remove")return FinishUninstall(args[1]);
   // Index 0 is "--atualizar" itself, so a result above zero only tests whether the flag appears
   // anywhere after it.
   if(args.Length>=2&&args[0]=="--atualizar")return Update(args[1],Array.IndexOf(args,"--abrir")>0,Array.IndexOf(args,"--bandeja")>0);
   if(MessageBox.Show("Instalar o BraveLix para sua conta do Windows? Um atalho será criado no menu Iniciar.","Instalar BraveLix",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return 0;
   Install(InstallFolder,Executable);
   var app=Path.Combine(InstallFolder,"BraveLix.exe");
   Shortcut(StartShortcut,app);
   Register(InstallFolder,app);
   if(MessageBox.Show("BraveLix instalado. Deseja abrir o programa agora?","Instalação concluída",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)
    Process.Start(new ProcessStartInfo(app){WorkingDirectory=InstallFolder,UseShellExecute=true});
   return 0;
  }catch(Exception ex){
   MessageBox.Show(ex.Message,"Instalador do BraveLix",MessageBoxButtons.OK,MessageBoxIcon.Error);
   return 1;
  }
 }
 static int Update(string parentArg,bool reopen,bool tray){
  int parentId;
  if(int.TryParse(parentArg,out parentId))try{
   // The wait ends after at most 30 seconds without throwing. An id with no running process throws
   // ArgumentException, which means the caller has already gone, so it is ignored.
   using(var parent=Process.GetProcessById(parentId))parent.WaitForExit(30000);
  }catch(ArgumentException){}
  var app=Path.Combine(InstallFolder,"BraveLix.exe");
  Exception last=null;
  // The exiting caller may still hold BraveLix.exe. Retry up to 10 times, one second apart, before
  // giving up with the last error.
  for(int i=0;i<10;i++)try{Install(InstallFolder,Executable);last=null;break;}catch(IOException ex){last=ex;System.Threading.Thread.Sleep(1000);}
  // After ten failed tries, the last IOException reaches Main's catch and is shown to the user.
  if(last!=null)throw last;
  Shortcut(StartShortcut,app);Register(InstallFolder,app);
  // An empty argument string launches the program plainly, and "--bandeja" is passed on only when
  // the caller asked for it.
  if(reopen)Process.Start(new ProcessStartInfo(app,tray?"--bandeja":""){WorkingDirectory=InstallFolder,UseShellExecute=true});
  return 0;
 }
 internal static void Install(string folder,string setupPath){
  Directory.CreateDirectory(folder);
  var target=Path.Combine(folder,"BraveLix.exe");
  // The random name in the target folder keeps Replace and Move on one volume, so the existing
  // program is never left half-written.
  string temporary=Path.Combine(folder,"BraveLix-"+Guid.NewGuid().ToString("N")+".tmp");
  try{
   using(var payload=typeof(Setup).Assembly.GetManifestResourceStream("BraveLix.exe.gz"))
   using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write)){
    if(payload==null)throw new InvalidOperationException("O instalador não contém o executável do BraveLix.");
    using(var unzip=new GZipStream(payload,CompressionMode.Decompress))unzip.CopyTo(output);
   }
   // A null backup name means the old executable is discarded, not kept.
   if(File.Exists(target))File.Replace(temporary,target,null);
   else File.Move(temporary,target);
   // This copy is what the registered UninstallString runs, and it is overwritten on every install
   // or update.
   File.Copy(setupPath,Path.Combine(folder,InstallerFile),true);
  }catch(IOException ex){throw new IOException("Não foi possível atualizar os arquivos. Feche o BraveLix se estiver aberto e execute o instalador novamente.",ex);}
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 static void Register(string folder,string app){
  using(var key=Registry.CurrentUser.CreateSubKey(UninstallKey)){
   key.SetValue("DisplayName",Product);
   // The version is read from the file just installed, and a null ProductVersion is stored as an
   // empty string.
   key.SetValue("DisplayVersion",FileVersionInfo.GetVersionInfo(app).ProductVersion??"");
   key.SetValue("Publisher","Telvonex");
   key.SetValue("URLInfoAbout","https://telvonex.example/bravelix/baixar.php");
   key.SetValue("DisplayIcon",app);
   key.SetValue("InstallLocation",folder);
   key.SetValue("UninstallString",Quote(Path.Combine(folder,InstallerFile))+" --uninstall");
   key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);
  }
 }
 internal static void Shortcut(string path,string target){
  var shellType=Type.GetTypeFromProgID("WScript.Shell");
  if(shellType==null)throw new InvalidOperationException("O Windows não disponibilizou o serviço de atalhos.");
  // WScript.Shell is reached through late binding, so every member below is invoked by name.
  object shell=Activator.CreateInstance(shellType),link=null;
  try{
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path});
   var linkType=link.GetType();
   linkType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{target});
   linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Path.GetDirectoryName(target)});
   linkType.InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{target+",0"});
   linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,new object[0]);
  }finally{
   // The COM objects are released here rather than left to garbage collection.
   if(link!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
   System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
  }
 }
 static int BeginUninstall(){
  if(MessageBox.Show("Remover o BraveLix deste computador? Suas configurações salvas serão mantidas.","Desinstalar BraveLix",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return 0;
  // The copy lives outside the install folder, so the running remover does not hold the installer
  // file it must delete.
  string copy=Path.Combine(Path.GetTempPath(),"BraveLix-Remover-"+Guid.NewGuid().ToString("N")+".exe");
  File.Copy(Executable,copy);
  using(var process=Process.Start(new ProcessStartInfo(copy,"--remove "+Process.GetCurrentProcess().Id){UseShellExecute=false}))
  return 0;
 }
 static int FinishUninstall(string parentArg){
  int parentId;
  // A parent still running after 15 seconds aborts the removal, while an already-exited parent is
  // ignored.
  if(int.TryParse(parentArg,out parentId))
   try{using(var parent=Process.GetProcessById(parentId))if(!parent.WaitForExit(15000))throw new InvalidOperationException("Não foi possível fechar o desinstalador.");}catch(ArgumentException){}
  try{
   // Missing files do not make File.Delete throw, so a repeated uninstall still gets through.
   File.Delete(Path.Combine(InstallFolder,"BraveLix.exe"));
   File.Delete(Path.Combine(InstallFolder,InstallerFile));
   // The folder is removed only when empty, so any other files in it are left in place.
   if(Directory.Exists(InstallFolder)&&Directory.GetFileSystemEntries(InstallFolder).Length==0)Directory.Delete(InstallFolder);
   File.Delete(StartShortcut);
   // With false, a missing key is not an error.
   Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);
  }catch(IOException ex){throw new IOException("Feche o BraveLix e tente desinstalar novamente.",ex);}
  MessageBox.Show("BraveLix removido. Suas configurações salvas foram mantidas.",Product,MessageBoxButtons.OK,MessageBoxIcon.Information);
  return 0;
 }
 /// <summary>
 /// The quotes keep a path containing spaces together as one argument in the uninstall command
 /// line.
 /// </summary>
 static string Quote(string value){return "\""+value+"\"";}
}}
