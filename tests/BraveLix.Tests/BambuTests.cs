/*
 * Runs BambuSlice.Create against the slicer program built from stubs/bambu-studio, which writes
 * its G-code inside a zip, then reads that zip back to check the parts and settings. Each test
 * gets a fresh folder under the temp directory, made in the constructor and deleted with its
 * contents in Dispose. The profile tests use Install, which copies the executable into that folder
 * with only the profile files the test supplies. The profiles beside that executable are therefore
 * exactly the ones the test writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// BambuSlice.Create as BambuSliceAsync calls it, against the Bambu Studio stand-in from
    /// stubs/, which Mono runs as a managed program.
    /// </summary>
    public class BambuTests : IDisposable
    {
        /// <summary>
        /// Climbs five levels from the test assembly's folder to the repository root, then into the
        /// net48 build output under stubs/bambu-studio.
        /// </summary>
        private static readonly string Stand = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(BambuTests).Assembly.CodeBase).LocalPath), "..", "..", "..", "..", "..", "stubs", "bambu-studio", "bin", "Debug", "net48"));
        /// <summary>
        /// A new GUID per instance, and xUnit builds one instance per test, so no two tests share a
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bravelix-" + Guid.NewGuid().ToString("N"));

        public BambuTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        private static Mesh Box(string name, double size)
        {
            var mesh = new Mesh { Name = name };
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, so vertex 5 is (size, 0, size).
            for (int i = 0; i < 8; i++) mesh.Vertices.Add(new Vertex((i & 1) * size, (i >> 1 & 1) * size, (i >> 2) * size));
            // The 36 indices give two triangles for each of the six faces: the 12 that the slicer
            // reports for each box.
            mesh.Indices.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            return mesh;
        }

        /// <summary>
        /// A copy of the stand-in with its own profiles, for the profile errors.
        /// </summary>
        private string Install(Dictionary<string, string> profiles)
        {
            string root = Path.Combine(folder, "Bambu Studio");
            Directory.CreateDirectory(root);
            File.Copy(Path.Combine(Stand, "bambu-studio.exe"), Path.Combine(root, "bambu-studio.exe"));
            foreach (var profile in profiles)
            {
                // Profile keys carry their subfolder, so machine/comum becomes
                // resources/profiles/BBL/machine/comum.json.
                string path = Path.Combine(root, "resources", "profiles", "BBL", profile.Key + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, profile.Value);
            }
            return Path.Combine(root, "bambu-studio.exe");
        }

        [Fact]
        public void TwoPartsSliceIntoAGcodeProjectWithSupportsAsAsked()
        {
            string output = Path.Combine(folder, "letreiro.gcode.3mf");
            // The 20 mm box is outlined in 100 layers of 0.2 mm, while the assertions below read
            // only the part headers and the settings block.
            BambuSlice.Create(Path.Combine(Stand, "bambu-studio.exe"), output, new[] { Box("inicial", 20), Box("nome", 8) }, 15, true, "Textured PEI Plate", true);
            using (var zip = ZipFile.OpenRead(output))
            {
                // The slicer names its entry placa.gcode; matching on the suffix leaves the exact
                // entry name free.
                var entry = zip.Entries.Single(e => e.FullName.EndsWith(".gcode"));
                string gcode = new StreamReader(entry.Open()).ReadToEnd();
                Assert.Contains("01-inicial.stl com 12 triângulos", gcode);
                Assert.Contains("02-nome.stl com 12 triângulos", gcode);
                // TrimEnd drops the '\r' that AppendLine leaves on Windows once lines are split on
                // '\n'. Non-string values are written as JSON, hence the bracketed vendor list,
                // while layer_height is a string and appears bare.
                Assert.Contains("; enable_support = 1", gcode.Split('\n').Select(l => l.TrimEnd()));
                Assert.Contains("; filament_vendor = [\"Bambu Lab\"]", gcode.Split('\n').Select(l => l.TrimEnd()));
                Assert.Contains("; layer_height = 0.2", gcode.Split('\n').Select(l => l.TrimEnd()));
            }
        }

        [Fact]
        public void MissingProfilesAndInheritanceCyclesAreRefused()
        {
            var machine = "{\"name\":\"Bambu Lab P1S 0.4 nozzle\",\"default_print_profile\":\"Padrão\"}";
            string exe = Install(new Dictionary<string, string> { { "machine/Bambu Lab P1S 0.4 nozzle", machine }, { "process/Padrão", "{\"layer_height\":\"0.2\"}" } });
            var error = Assert.Throws<InvalidOperationException>(() => BambuSlice.Create(exe, Path.Combine(folder, "a.gcode.3mf"), Box("a", 10), 0, false, "High Temp Plate", false));
            // The machine and process profiles exist, but no profile named Generic ABS does, so
            // Create throws.
            Assert.Equal("Perfil ausente no Bambu Studio: Generic ABS.", error.Message);

            Directory.Delete(Path.Combine(folder, "Bambu Studio"), true);
            // The machine profile inherits comum, which inherits the machine profile back; Create
            // reports this loop as an invalid inheritance.
            exe = Install(new Dictionary<string, string> { { "machine/Bambu Lab P1S 0.4 nozzle", "{\"inherits\":\"comum\",\"default_print_profile\":\"Padrão\"}" }, { "machine/comum", "{\"inherits\":\"Bambu Lab P1S 0.4 nozzle\"}" } });
            error = Assert.Throws<InvalidOperationException>(() => BambuSlice.Create(exe, Path.Combine(folder, "a.gcode.3mf"), Box("a", 10), 0, false, "High Temp Plate", false));
            Assert.Equal("O perfil instalado no Bambu Studio tem uma herança inválida.", error.Message);
        }

        [Fact]
        public void APartTheSlicerCannotTakeFailsTheSlice()
        {
            string output = Path.Combine(folder, "vazio.gcode.3mf");
            // The empty mesh becomes an STL with zero triangles, on which the slicer exits with
            // code 1.
            var error = Assert.Throws<InvalidOperationException>(() => BambuSlice.Create(Path.Combine(Stand, "bambu-studio.exe"), output, new[] { Box("base", 10), new Mesh { Name = "vazia" } }, 0, false, "Textured PEI Plate", false));
            Assert.StartsWith("O Bambu Studio não concluiu o fatiamento (código 1)", error.Message);
            // The slicer returns before it opens the zip, so no output file is left behind.
            Assert.False(File.Exists(output));
        }
    }
}
