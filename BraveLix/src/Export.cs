using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BraveLix
{
    /// <summary>
    /// Writes a mesh as STL (binary), OBJ or 3MF, chosen by the path's extension. Units are
    /// millimetres; existing files are overwritten. Safe on worker threads.
    /// </summary>
    internal static class Export
    {
        /// <summary>
        /// Rotates by degrees about +Z as StampPlacement does: x' = x·cos − y·sin, y' = x·sin +
        /// y·cos. Nothing is re-centred.
        /// </summary>
        public static void Write(string path, Mesh mesh, double rotation)
        {
            double radians = rotation * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
            var points = new Vertex[mesh.Vertices.Count];
            for (int i = 0; i < points.Length; i++)
            {
                var v = mesh.Vertices[i];
                points[i] = new Vertex(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos, v.Z);
            }
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".obj": WriteObj(path, mesh, points); break;
                case ".3mf": Write3mf(path, mesh, points); break;
                case ".stl": WriteStl(path, mesh, points); break;
                default: throw new InvalidOperationException("Formato de exportação não suportado: " + Path.GetExtension(path) + ".");
            }
        }

        private static void WriteStl(string path, Mesh mesh, Vertex[] points)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                var header = new byte[80];
                Encoding.ASCII.GetBytes("BraveLix " + (mesh.Name ?? "")).CopyTo(header, 0);
                writer.Write(header, 0, 80);
                writer.Write((uint)(mesh.Indices.Count / 3));
                for (int t = 0; t + 2 < mesh.Indices.Count; t += 3)
                {
                    Vertex a = points[mesh.Indices[t]], b = points[mesh.Indices[t + 1]], c = points[mesh.Indices[t + 2]];
                    Vertex n = Mesh.Normal(a, b, c);
                    double length = Math.Max(1e-12, Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z));
                    writer.Write((float)(n.X / length)); writer.Write((float)(n.Y / length)); writer.Write((float)(n.Z / length));
                    foreach (var v in new[] { a, b, c }) { writer.Write((float)v.X); writer.Write((float)v.Y); writer.Write((float)v.Z); }
                    writer.Write((ushort)0);
                }
            }
        }

        private static void WriteObj(string path, Mesh mesh, Vertex[] points)
        {
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                writer.WriteLine("o " + (mesh.Name ?? "bravelix"));
                foreach (var v in points) writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0:R} {1:R} {2:R}", v.X, v.Y, v.Z));
                for (int t = 0; t + 2 < mesh.Indices.Count; t += 3)
                    writer.WriteLine("f " + (mesh.Indices[t] + 1) + " " + (mesh.Indices[t + 1] + 1) + " " + (mesh.Indices[t + 2] + 1));
            }
        }

        /// <summary>
        /// The 3MF core package: content types, the root relationship and one object in a model
        /// whose unit is the millimetre.
        /// </summary>
        private static void Write3mf(string path, Mesh mesh, Vertex[] points)
        {
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Entry(archive, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
                Entry(archive, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");
                var model = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><model unit=\"millimeter\" xml:lang=\"pt-BR\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources><object id=\"1\" type=\"model\" name=\"");
                model.Append(System.Security.SecurityElement.Escape(mesh.Name ?? "bravelix")).Append("\"><mesh><vertices>");
                foreach (var v in points) model.AppendFormat(CultureInfo.InvariantCulture, "<vertex x=\"{0:R}\" y=\"{1:R}\" z=\"{2:R}\"/>", v.X, v.Y, v.Z);
                model.Append("</vertices><triangles>");
                for (int t = 0; t + 2 < mesh.Indices.Count; t += 3) model.Append("<triangle v1=\"" + mesh.Indices[t] + "\" v2=\"" + mesh.Indices[t + 1] + "\" v3=\"" + mesh.Indices[t + 2] + "\"/>");
                model.Append("</triangles></mesh></object></resources><build><item objectid=\"1\"/></build></model>");
                Entry(archive, "3D/3dmodel.model", model.ToString());
            }
        }

        private static void Entry(ZipArchive archive, string name, string text)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(text);
        }
    }
}
