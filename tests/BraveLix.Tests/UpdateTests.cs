/*
 * Runs Updater.Check against an in-process HttpListener that serves a version file and an
 * installer from memory, for a newer version, the same version and no server at all. It then runs
 * BraveLixSetup.Setup.Install twice into a temporary folder to check the files it writes. Each
 * test has its own folder, removed by Dispose. Each listener is closed in a finally, which ends
 * its serving thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// The update path: Updater against a server on this machine, and the installer's Install
    /// that the update mode runs.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bravelix-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>
        /// Serves versao.txt and BraveLixSetup.exe from memory on a free 127.0.0.1 port.
        /// </summary>
        private static string Serve(string version, byte[] installer, out HttpListener listener)
        {
            // Binding port 0 makes the OS pick a free loopback port, which is read and then
            // released for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string root = "http://127.0.0.1:" + port + "/";
            listener = new HttpListener(); listener.Prefixes.Add(root); listener.Start();
            var server = listener;
            // A background thread, so it does not keep the test process alive.
            new Thread(() =>
            {
                try
                {
                    while (server.IsListening)
                    {
                        // GetContext blocks until a request arrives; closing the listener makes it
                        // throw, and the catches below end the thread.
                        var context = server.GetContext();
                        // /versao.txt gets the version plus a newline, /BraveLixSetup.exe gets the
                        // installer bytes, and any other path gets an empty 404.
                        var body = context.Request.Url.AbsolutePath == "/versao.txt" ? System.Text.Encoding.UTF8.GetBytes(version + "\n") : context.Request.Url.AbsolutePath == "/BraveLixSetup.exe" ? installer : null;
                        context.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
            return root;
        }

        [Fact]
        public void NewerVersionDownloadsTheInstallerForUpdateMode()
        {
            // 70000 bytes of i*7 cut to a byte, so the content varies and a byte-for-byte compare
            // catches any change.
            var bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            HttpListener listener;
            string server = Serve("1.40.0", bytes, out listener);
            try
            {
                string installer;
                string message = Updater.Check(server, folder, out installer);
                Assert.Equal(bytes, File.ReadAllBytes(installer));
                // The installer is downloaded under the folder passed to Check.
                Assert.StartsWith(folder, installer);
                Assert.Contains("1.40.0", message);
                // The arguments carry this process's id between the two fixed flags.
                Assert.Equal("--atualizar " + System.Diagnostics.Process.GetCurrentProcess().Id + " --abrir", Updater.Command(installer).Arguments);
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void SameVersionOrNoServerInstallsNothing()
        {
            HttpListener listener;
            string server = Serve("1.31.1", new byte[] { 1 }, out listener);
            try
            {
                string installer;
                // The same version gives the up-to-date message and no installer.
                Assert.Equal("O BraveLix está atualizado (versão 1.31.1).", Updater.Check(server, folder, out installer));
                Assert.Null(installer);
            }
            finally { listener.Close(); }
            string none;
            // Nothing listens on loopback port 1, so the request fails and the connection message
            // comes back.
            Assert.Equal("Não foi possível verificar atualizações agora. Confira a conexão e tente de novo.", Updater.Check("http://127.0.0.1:1/", folder, out none));
            Assert.Null(none);
            // The folder is never created when nothing was downloaded.
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void InstallWritesTheBuiltProgramAndReplacesItOnUpdate()
        {
            // built is the assembly that holds Updater; setup is the installer's own assembly.
            string built = typeof(Updater).Assembly.Location, setup = typeof(BraveLixSetup.Setup).Assembly.Location;
            BraveLixSetup.Setup.Install(folder, setup);
            Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(Path.Combine(folder, "BraveLix.exe")));
            Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(Path.Combine(folder, "Desinstalar-BraveLix.exe")));
            // Overwriting the program stands for an older install that a second Install must
            // replace.
            File.WriteAllText(Path.Combine(folder, "BraveLix.exe"), "versão antiga");
            BraveLixSetup.Setup.Install(folder, setup);
            Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(Path.Combine(folder, "BraveLix.exe")));
            // After two installs the folder holds exactly these two files and nothing left over.
            Assert.Equal(new[] { "BraveLix.exe", "Desinstalar-BraveLix.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}
