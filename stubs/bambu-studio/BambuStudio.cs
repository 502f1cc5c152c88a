// Stand-in for Bambu Studio (not the real slicer): it only does what BraveLix asks of it.
// With --slice it reads the STL parts it is given and the profiles of --load-settings and
// --load-filaments, and writes <--outputdir>/<--export-3mf>: a zip whose placa.gcode
// outlines each part's bounds layer by layer and ends with the settings it was given. A part
// with no triangles can't be sliced: exit code 1. Without --slice it accepts the files it is
// asked to open and exits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

internal static class BambuStudio
{
    private static readonly string[] Valued = { "--slice", "--arrange", "--debug", "--curr-bed-type", "--load-settings", "--load-filaments", "--outputdir", "--export-3mf" };

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (Valued.Contains(args[i]) && i + 1 < args.Length) options[args[i]] = args[++i];
            else files.Add(args[i]);
        }
        if (!options.ContainsKey("--slice"))
        {
            foreach (var file in files) Console.WriteLine((File.Exists(file) ? "aberto: " : "ausente: ") + file);
            return files.All(File.Exists) ? 0 : 1;
        }
        try
        {
            var gcode = new StringBuilder("; gerado pelo substituto do Bambu Studio\n; mesa: " + Value(options, "--curr-bed-type") + "\nG28\n");
            foreach (var file in files)
            {
                float[] low, high;
                int triangles = Bounds(file, out low, out high);
                if (triangles == 0) { Console.Error.WriteLine("Peça sem triângulos: " + file); return 1; }
                gcode.AppendLine("; peça " + Path.GetFileName(file) + " com " + triangles + " triângulos");
                // One rectangle around the part every 0.2 mm of its height.
                for (float z = 0.2f; z <= high[2] - low[2] + 1e-3f; z += 0.2f)
                {
                    gcode.AppendLine(string.Format(CultureInfo.InvariantCulture, "G0 Z{0:0.00}", z));
                    foreach (var corner in new[] { new[] { low[0], low[1] }, new[] { high[0], low[1] }, new[] { high[0], high[1] }, new[] { low[0], high[1] }, new[] { low[0], low[1] } })
                        gcode.AppendLine(string.Format(CultureInfo.InvariantCulture, "G1 X{0:0.000} Y{1:0.000}", corner[0], corner[1]));
                }
            }
            gcode.AppendLine("; CONFIG_BLOCK_START");
            var json = new JavaScriptSerializer();
            foreach (var profile in Value(options, "--load-settings").Split(';').Concat(Value(options, "--load-filaments").Split(';')).Where(p => p.Length > 0))
                foreach (var pair in json.Deserialize<Dictionary<string, object>>(File.ReadAllText(profile)))
                    gcode.AppendLine("; " + pair.Key + " = " + (pair.Value is string ? pair.Value : json.Serialize(pair.Value)));
            gcode.AppendLine("; CONFIG_BLOCK_END");
            string output = Path.Combine(Value(options, "--outputdir"), Value(options, "--export-3mf"));
            using (var archive = ZipFile.Open(output, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("placa.gcode").Open(), new UTF8Encoding(false)))
                writer.Write(gcode.ToString());
            return 0;
        }
        catch (IOException error) { Console.Error.WriteLine(error.Message); return 1; }
        catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 1; }
        catch (InvalidOperationException error) { Console.Error.WriteLine(error.Message); return 1; }
        catch (UnauthorizedAccessException error) { Console.Error.WriteLine(error.Message); return 1; }
    }

    private static string Value(Dictionary<string, string> options, string key) { string value; return options.TryGetValue(key, out value) ? value : ""; }

    /// <summary>
    /// The triangle count and bounds of a binary STL.
    /// </summary>
    private static int Bounds(string path, out float[] low, out float[] high)
    {
        low = new[] { float.MaxValue, float.MaxValue, float.MaxValue }; high = new[] { float.MinValue, float.MinValue, float.MinValue };
        using (var reader = new BinaryReader(File.OpenRead(path)))
        {
            reader.ReadBytes(80);
            int count = (int)reader.ReadUInt32();
            for (int t = 0; t < count; t++)
            {
                reader.ReadBytes(12);
                for (int v = 0; v < 3; v++) for (int axis = 0; axis < 3; axis++) { float c = reader.ReadSingle(); low[axis] = Math.Min(low[axis], c); high[axis] = Math.Max(high[axis], c); }
                reader.ReadUInt16();
            }
            return count;
        }
    }
}
