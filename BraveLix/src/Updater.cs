using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraveLix
{
    /// <summary>
    /// The running version, in the three parts of ReleaseHistory's entries, and the check for a
    /// newer one. The server holds versao.txt with the newest version and BraveLixSetup.exe; its
    /// address is the "servidorAtualizacoes" setting of BraveLix.exe.config.
    /// </summary>
    internal static class Updater
    {
        public static readonly Version Current = Trim(Assembly.GetExecutingAssembly().GetName().Version);
        public static readonly string CurrentText = Current.ToString(3);
        public const string DefaultServer = "https://atualizacoes.example/bravelix/";

        /// <summary>
        /// new Version("1.31.1") differs from 1.31.1.0, so the fourth part is dropped.
        /// </summary>
        private static Version Trim(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build)); }

        public static string Server
        {
            get
            {
                string configured = ConfigurationManager.AppSettings["servidorAtualizacoes"];
                return string.IsNullOrWhiteSpace(configured) ? DefaultServer : configured;
            }
        }

        /// <summary>
        /// Reads the newest version from the server and, when it is newer than the running one,
        /// downloads the installer into folder. Returns the message for the footer; installer is the
        /// downloaded file, or null when there is nothing to install. Never throws for a server
        /// that can't be reached.
        /// </summary>
        public static string Check(string server, string folder, out string installer)
        {
            installer = null;
            string root = server.EndsWith("/") ? server : server + "/";
            try
            {
                using (var web = new WebClient())
                {
                    Version newest;
                    if (!Version.TryParse(web.DownloadString(root + "versao.txt").Trim(), out newest)) return "O servidor de atualizações respondeu uma versão inválida.";
                    newest = Trim(newest);
                    if (newest <= Current) return "O BraveLix está atualizado (versão " + CurrentText + ").";
                    Directory.CreateDirectory(folder);
                    string target = Path.Combine(folder, "BraveLixSetup-" + newest.ToString(3) + ".exe");
                    web.DownloadFile(root + "BraveLixSetup.exe", target);
                    installer = target;
                    return "Instalando a versão " + newest.ToString(3) + "…";
                }
            }
            catch (WebException) { return "Não foi possível verificar atualizações agora. Confira a conexão e tente de novo."; }
            catch (IOException) { return "Não foi possível baixar a atualização. Tente de novo mais tarde."; }
            catch (UnauthorizedAccessException) { return "Não foi possível baixar a atualização. Tente de novo mais tarde."; }
        }

        /// <summary>
        /// The installer's update mode: it waits for this process to end, reinstalls and opens
        /// BraveLix again.
        /// </summary>
        public static ProcessStartInfo Command(string installer)
        {
            return new ProcessStartInfo(installer, "--atualizar " + Process.GetCurrentProcess().Id + " --abrir") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installer) };
        }

        /// <summary>
        /// Runs the check off the UI thread and reports through show(text, busy). With a newer
        /// version downloaded, the installer starts in update mode and the window closes.
        /// </summary>
        public static async void CheckFor(Form window, Action<string, bool> show)
        {
            show("Verificando atualizações…", true);
            string installer = null;
            string message = await Task.Run(() => Check(Server, Path.Combine(Path.GetTempPath(), "BraveLix-atualizacao"), out installer));
            if (window.IsDisposed) return;
            show(message, false);
            if (installer == null) return;
            try { Process.Start(Command(installer)).Dispose(); }
            catch (System.ComponentModel.Win32Exception) { show("Não foi possível iniciar o instalador da atualização.", false); return; }
            catch (IOException) { show("Não foi possível iniciar o instalador da atualização.", false); return; }
            window.Close();
        }
    }
}
