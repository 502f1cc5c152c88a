using System;
using System.IO;
using System.Windows.Forms;

namespace BraveLix
{
    internal static class Program
    {
        /// <summary>
        /// Opens the window on the home screen. Once it shows, the notes of a just-installed
        /// version come up and an update check starts; the footer button asks again. The installer
        /// may pass --bandeja when it reopens BraveLix; there is no tray, so it opens as usual.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveLix");
            using (var studio = new Studio(Path.Combine(data, "ultima-configuracao.json")))
            {
                studio.CheckUpdatesRequested += () => Updater.CheckFor(studio, studio.ShowUpdateState);
                studio.Shown += delegate
                {
                    ReleaseHistory.ShowIfUpdated(studio, data);
                    studio.RequestUpdateCheck();
                };
                Application.Run(studio);
            }
        }
    }
}
