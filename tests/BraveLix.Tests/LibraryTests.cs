/*
 * Checks ProjectLibrary saving, listing, opening and deleting in a per-test temporary folder, and
 * its refusal of ids and files that are not its own. ProjectHome is driven inside a shown Form to
 * see that a row click raises OpenProject with that row's id. The release-notice tests call
 * ReleaseHistory.ShowIfUpdated while a WinForms timer closes any ReleaseDialog it finds. They then
 * read the recorded version back from versao-vista.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// The project library, the home screen list and the release notice, as Studio uses them.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own unique folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bravelix-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        private static ProjectDocument Document(string title, int kind)
        {
            // A small document whose Settings hold a decimal, so the test can check that values
            // survive a save.
            return new ProjectDocument { Id = Guid.NewGuid().ToString("N"), Title = title, Kind = kind, Settings = new Dictionary<string, object> { { "diametro", 23m } }, Image = "abc", Thumbnail = "t" };
        }

        [Fact]
        public void SaveListOpenAndDelete()
        {
            var library = new ProjectLibrary(Path.Combine(folder, "projetos"));
            var older = Document("Selo", 0); library.Save(older);
            // The list must come back newest first; the pause keeps the two saves from sharing the
            // same time.
            Thread.Sleep(20);
            var newer = Document("Sofia", 2); library.Save(newer);
            var list = library.List();
            Assert.Equal(new[] { "Sofia", "Selo" }, list.Select(d => d.Title));
            // List returns light entries: Settings and Image are null, and only Open loads them.
            Assert.Null(list[0].Settings);
            Assert.Null(list[0].Image);
            var opened = library.Open(older.Id);
            Assert.Equal("abc", opened.Image);
            // ToInt32 accepts whichever numeric type the stored 23m comes back as.
            Assert.Equal(23, Convert.ToInt32(opened.Settings["diametro"]));
            library.Delete(older.Id);
            Assert.Equal(new[] { newer.Id }, library.List().Select(d => d.Id));
        }

        [Fact]
        public void RefusesForeignIdsAndFilesAndListSkipsThem()
        {
            string projects = Path.Combine(folder, "projetos");
            var library = new ProjectLibrary(projects);
            var good = Document("Bom", 1); library.Save(good);
            // A relative path and a short non-id string are both refused before any file is
            // touched.
            Assert.Throws<InvalidOperationException>(() => library.Open("../ultima-configuracao"));
            Assert.Throws<InvalidOperationException>(() => library.Delete("x"));
            string otherId = Guid.NewGuid().ToString("N"), oldVersion = Guid.NewGuid().ToString("N"), huge = Guid.NewGuid().ToString("N");
            // The copy still holds good.Id inside, so its content no longer matches its file name.
            File.WriteAllText(Path.Combine(projects, otherId + ".json"), File.ReadAllText(Path.Combine(projects, good.Id + ".json")));
            File.WriteAllText(Path.Combine(projects, oldVersion + ".json"), "{\"Version\":2,\"Id\":\"" + oldVersion + "\",\"Settings\":{}}");
            // A file of zeros one byte over 20 MiB.
            using (var stream = File.Create(Path.Combine(projects, huge + ".json"))) stream.SetLength(20 * 1024 * 1024 + 1);
            // The file exists, but its name is not an id.
            File.WriteAllText(Path.Combine(projects, "nome.json"), "{}");
            Assert.Equal("O arquivo de projeto é inválido.", Assert.Throws<InvalidOperationException>(() => library.Open(otherId)).Message);
            Assert.Equal("O arquivo de projeto é inválido.", Assert.Throws<InvalidOperationException>(() => library.Open(oldVersion)).Message);
            Assert.Equal("O arquivo de projeto é maior que o esperado.", Assert.Throws<InvalidOperationException>(() => library.Open(huge)).Message);
            // List quietly skips all four planted files and keeps only the one real project.
            Assert.Equal(new[] { good.Id }, library.List().Select(d => d.Id));
        }

        [Fact]
        public void HomeShowsOneRowPerProjectAndOpensTheClickedOne()
        {
            // The form is shown so the grid and its rows get created as they would on screen.
            using (var form = new Form { Width = 1100, Height = 800 })
            {
                var home = new ProjectHome();
                form.Controls.Add(home);
                form.Show();
                string opened = null;
                home.OpenProject += id => opened = id;
                var first = Document("Selo", 0); var second = Document("Forma", 4);
                home.ShowProjects(new[] { first, second });
                // The grid sits in a private field, so reflection reaches it.
                var grid = (DataGridView)typeof(ProjectHome).GetField("projects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(home);
                Assert.Equal(2, grid.Rows.Count);
                // OnCellClick is protected, so it is invoked through reflection; column 1, row 1
                // is the second project's row.
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(1, 1) });
                Assert.Equal(second.Id, opened);
            }
        }

        [Fact]
        public void ReleaseNoticeStaysQuietOnFirstUseAndForASeenVersion()
        {
            using (var owner = new Form())
            using (var watch = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // A dialog that comes up anyway is closed and counted, so the test cannot hang.
                int dialogs = 0;
                watch.Tick += delegate { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f is ReleaseDialog).ToList()) { dialogs++; open.Close(); } };
                watch.Start();
                // With no versao-vista.txt and no projetos folder, this counts as first use:
                // nothing is shown, but the current version is recorded.
                ReleaseHistory.ShowIfUpdated(owner, folder);
                Assert.Equal(Updater.CurrentText, File.ReadAllText(Path.Combine(folder, "versao-vista.txt")));
                // Pins the current version text this test file depends on.
                Assert.Equal("1.31.1", Updater.CurrentText);
                Directory.CreateDirectory(Path.Combine(folder, "projetos"));
                // The projetos folder now exists, but the recorded version equals the current one,
                // so again nothing is shown.
                ReleaseHistory.ShowIfUpdated(owner, folder);
                Assert.Equal(0, dialogs);
            }
        }

        [Fact]
        public void ReleaseNoticeShowsTheCurrentNotesAfterAnUpdate()
        {
            Directory.CreateDirectory(folder);
            // The recorded version is older than the current one, so the notice must appear.
            File.WriteAllText(Path.Combine(folder, "versao-vista.txt"), "1.31.0\n");
            using (var owner = new Form())
            using (var watch = new System.Windows.Forms.Timer { Interval = 200 })
            {
                string title = null; ReleaseHistory.Entry[] shown = null;
                watch.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f is ReleaseDialog).ToList())
                    {
                        title = open.Text;
                        // The TimelineView sits one level below the dialog's own controls.
                        var timeline = open.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<TimelineView>().Single();
                        // The entries field is private, so reflection reads what the timeline was
                        // given.
                        shown = (ReleaseHistory.Entry[])typeof(TimelineView).GetField("entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(timeline);
                        open.Close();
                    }
                };
                watch.Start();
                ReleaseHistory.ShowIfUpdated(owner, folder);
                Assert.Equal("O BraveLix foi atualizado para a versão 1.31.1", title);
                // Only the current version's notes are shown, not the older entry.
                Assert.Equal(new[] { "1.31.1" }, shown.Select(e => e.Version));
                // After showing, the file is rewritten with the current version, so the next start
                // stays quiet.
                Assert.Equal(Updater.CurrentText, File.ReadAllText(Path.Combine(folder, "versao-vista.txt")));
            }
        }
    }
}
