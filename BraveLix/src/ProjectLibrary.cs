/*
 * Holds the model placement math, the on-screen gizmo for moving and resizing a model, and JSON
 * storage of saved projects. ModelPose is a value with a per-axis scale and a shift: Adjust
 * returns a changed copy and Apply bakes it into a new mesh. ModelGizmo draws handles through a
 * caller-supplied projection and ignores hit tests itself, so its owner forwards pointer input by
 * calling Begin, then Amount while dragging, then End. ProjectLibrary keeps each ProjectDocument
 * as one GUID-named JSON file in a folder, writing through a temporary file and validating on
 * every read.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Web.Script.Serialization;
using System.Windows.Forms.Integration;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using IOCompression = System.IO.Compression;
using Line = System.Windows.Shapes.Line;

namespace BraveLix
{
    internal struct ModelPose
    {
        /// <summary>
        /// Identity has Scale (1,1,1) and zero Shift; a default-constructed pose has zero scale and
        /// would flatten a mesh, so poses start from Identity.
        /// </summary>
        public Vector3D Scale, Shift;
        public static ModelPose Identity { get { return new ModelPose { Scale = new Vector3D(1, 1, 1) }; } }

        public Mesh Apply(Mesh source)
        {
            // Identity scale and shift are no-ops: skip the per-vertex rebuild
            // and return the original mesh directly.
            if (Scale == new Vector3D(1, 1, 1) && Shift == new Vector3D()) return source;
            Mesh result = new Mesh { Name = source.Name };
            // Each vertex is scaled first, then shifted: with Scale (2,1,1) and Shift (5,0,0), X =
            // 3 becomes 11. Only Name and the indices are carried over to the new mesh.
            foreach (Vertex vertex in source.Vertices) result.Vertices.Add(new Vertex(
                vertex.X * Scale.X + Shift.X, vertex.Y * Scale.Y + Shift.Y, vertex.Z * Scale.Z + Shift.Z));
            result.Indices.AddRange(source.Indices);
            return result;
        }

        public ModelPose Adjust(int mode, int axis, double amount, bool uniform)
        {
            // Copying the struct leaves the caller's pose unchanged. Mode 1 moves along the axis
            // by amount; any other mode multiplies the scale, all three components when uniform,
            // else just that axis, so Scale (1,1,1), axis 1, amount 2 gives (1,2,1).
            ModelPose pose = this;
            Vector3D direction = axis == 0 ? new Vector3D(1, 0, 0) : axis == 1 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
            if (mode == 1) pose.Shift += direction * amount;
            else if (uniform) pose.Scale *= amount;
            else { if (axis == 0) pose.Scale.X *= amount; if (axis == 1) pose.Scale.Y *= amount; if (axis == 2) pose.Scale.Z *= amount; }
            return pose;
        }
    }

    internal sealed class ModelGizmo : Canvas
    {
        /// <summary>
        /// One draggable handle: its projected end point, the unit screen direction of its axis,
        /// the axis index (0 X, 1 Y, 2 Z), and how many model units one pixel along that direction
        /// represents.
        /// </summary>
        private sealed class Handle { public Point End; public Vector Direction; public int Axis; public double UnitsPerPixel; }
        private static readonly Brush[] axes = { Brushes.Tomato, Brushes.LimeGreen, Brushes.DodgerBlue };
        private readonly List<Handle> handles = new List<Handle>();
        private Handle drag; private Point start;
        public int Mode;
        public int DragAxis { get { return drag == null ? -1 : drag.Axis; } }
        public ModelGizmo() { IsHitTestVisible = false; ClipToBounds = true; }

        /// <summary>
        /// Rebuilds every shape on each call. Mode 0 or an empty box draws nothing, modes 2 and 3
        /// draw the box outline, and modes 1 and 2 add handles.
        /// </summary>
        public void Draw(Rect3D box, Func<Point3D, Point> project, Vector3D scale)
        {
            Children.Clear(); handles.Clear();
            if (Mode == 0 || box.IsEmpty) return;
            Point3D center = new Point3D(box.X + box.SizeX / 2, box.Y + box.SizeY / 2, box.Z + box.SizeZ / 2);
            Point origin = project(center);
            double[] size = { box.SizeX, box.SizeY, box.SizeZ }, multiplier = { scale.X, scale.Y, scale.Z };
            if (Mode >= 2)
            {
                Point[] points = new Point[8];
                // Corner i takes the far side in X for bit 0, Y for bit 1 and Z for bit 2, so
                // corner 5 is (X+SizeX, Y, Z+SizeZ).
                for (int i = 0; i < 8; i++)
                    points[i] = project(new Point3D(box.X + ((i & 1) != 0 ? box.SizeX : 0), box.Y + ((i & 2) != 0 ? box.SizeY : 0), box.Z + ((i & 4) != 0 ? box.SizeZ : 0)));
                // An edge joins two corners that differ in one bit; drawing it only from the
                // corner with that bit clear draws each of the 12 edges once, colored by its axis.
                for (int index = 0; index < 8; index++)
                    for (int axis = 0; axis < 3; axis++)
                        if ((index & (1 << axis)) == 0) Line(points[index], points[index | (1 << axis)], axes[axis], 1, true);
            }
            if (Mode == 3) return;
            for (int axis = 0; axis < 3; axis++) for (int sign = Mode == 2 ? -1 : 1; sign <= 1; sign += 2)
            {
                // Move arrows reach past the box and are at least 10 units long; resize handles
                // sit on the faces, half the extent along that axis and at least 1 away.
                double distance = Mode == 1 ? Math.Max(size.Max() * 0.62, 10) : Math.Max(size[axis] / 2, 1);
                Vector3D direction = axis == 0 ? new Vector3D(1,0,0) : axis == 1 ? new Vector3D(0,1,0) : new Vector3D(0,0,1);
                Point end = project(center + direction * (sign * distance));
                Vector vector = end - origin; double screen = vector.Length;
                // An axis pointing almost at the viewer projects to under 4 pixels, and a failed
                // projection gives NaN or infinity; neither gets a handle.
                if (screen < 4 || double.IsNaN(screen) || double.IsInfinity(screen)) continue;
                vector.Normalize();
                // This reduces to distance * multiplier / screen: a 20-unit arm with multiplier 1
                // spanning 80 pixels gives 0.25 units per pixel.
                Handle handle = new Handle { End = end, Direction = vector, Axis = axis, UnitsPerPixel = distance * multiplier[axis] * screen / (screen * screen) };
                handles.Add(handle);
                if (Mode == 1)
                {
                    Line(origin, end, axes[axis], 2, false);
                    Vector side = new Vector(-vector.Y, vector.X);
                    Polygon arrow = new Polygon { Fill = axes[axis], Points = new PointCollection(new[] { end + vector * 6, end - vector * 8 + side * 5, end - vector * 8 - side * 5 }) };
                    Children.Add(arrow);
                }
                else
                {
                    Rectangle handleShape = new Rectangle { Width = 11, Height = 11, Fill = axes[axis], Stroke = Brushes.White, StrokeThickness = 1 };
                    Canvas.SetLeft(handleShape, end.X - 5.5); Canvas.SetTop(handleShape, end.Y - 5.5); Children.Add(handleShape);
                }
            }
        }
        private void Line(Point from, Point to, Brush color, double width, bool dashed)
        {
            if (double.IsNaN(from.X) || double.IsNaN(to.X)) return;
            Line line = new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, Stroke = color, StrokeThickness = width };
            if (dashed) line.StrokeDashArray = new DoubleCollection { 4, 3 }; Children.Add(line);
        }
        public bool Begin(Point point)
        {
            // Picks the nearest handle end within 14 pixels; the press point becomes the origin
            // that Amount measures from.
            drag = handles.Where(candidate => (point - candidate.End).Length <= 14)
                .OrderBy(candidate => (point - candidate.End).Length).FirstOrDefault();
            start = point; return drag != null;
        }
        public double Amount(Point point)
        {
            // Only pointer travel along the handle's screen direction counts. This must follow a
            // Begin that returned true, since drag is dereferenced.
            double delta = Vector.Multiply(point - start, drag.Direction);
            // Moves turn pixels into model units. Resizing returns exp(delta/95) clamped to [0.1,
            // 8]: no motion gives 1, 95 pixels outward about 2.72, and inward motion shrinks.
            return Mode == 1 ? delta * drag.UnitsPerPixel : Math.Max(0.1, Math.Min(8, Math.Exp(delta / 95)));
        }
        public void End() { drag = null; }
    }

    /// <summary>
    /// Property names are the JSON keys, so a renamed property is no longer filled from existing
    /// files. Open requires Version 1, non-null Settings, Kind as an index into
    /// ProjectLibrary.Kinds, and Id matching the file name.
    /// </summary>
    internal sealed class ProjectDocument
    {
        public int Version { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string UpdatedUtc { get; set; }
        public int Kind { get; set; }
        public Dictionary<string, object> Settings { get; set; }
        public string Image { get; set; }
        public string ImageColors { get; set; }
        public string Edits { get; set; }
        public string SourceName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Generated { get; set; }
        public ProjectCut[] Cuts { get; set; }
        public StampTileDocument[] StampTiles { get; set; }
        public string Thumbnail { get; set; }
    }

    internal sealed class StampTileDocument
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Pixels { get; set; }
        public string Edits { get; set; }
        public Dictionary<string, object> Settings { get; set; }
    }

    internal sealed class ProjectCut
    {
        public string Name { get; set; }
        public bool AlongX { get; set; }
        public bool Pin { get; set; }
        public double Position { get; set; }
        public double Diameter { get; set; }
        public double Gap { get; set; }
    }

    internal sealed class ProjectLibrary
    {
        /// <summary>
        /// Bounds both the file size checked before reading and the serializer's MaxJsonLength, 20
        /// MiB.
        /// </summary>
        private const int MaximumProjectLength = 20 * 1024 * 1024;
        /// <summary>
        /// Kind is stored as an index into this array, so reordering entries would change what
        /// saved projects mean.
        /// </summary>
        public static readonly string[] Kinds =
            { "Carimbo", "Cortador + ejetor", "Letreiro com nome", "Cortador modular", "Forma de objetos", "Conversor de imagem" };
        private readonly string folder;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumProjectLength };
        public ProjectLibrary(string folder) { this.folder = folder; }
        /// <summary>
        /// Only the 32-hex-digit GUID form parses, and the name is rebuilt from the parsed value,
        /// so the path is always the folder plus a lowercase GUID and .json.
        /// </summary>
        private string FileFor(string id)
        {
            Guid guid;
            if (!Guid.TryParseExact(id, "N", out guid)) throw new InvalidOperationException("Identificador de projeto inválido.");
            return Path.Combine(folder, guid.ToString("N") + ".json");
        }

        public ProjectDocument Open(string id)
        {
            string file = FileFor(id);
            // An oversized file is rejected before it is read; a missing file makes
            // FileInfo.Length throw.
            if (new System.IO.FileInfo(file).Length > MaximumProjectLength)
                throw new InvalidOperationException("O arquivo de projeto é maior que o esperado.");
            ProjectDocument value = json.Deserialize<ProjectDocument>(File.ReadAllText(file));
            // The stored Id must equal the requested one ignoring case, so a file copied under
            // another GUID name is rejected.
            if (value == null || value.Version != 1 || value.Settings == null || value.Kind < 0 || value.Kind >= Kinds.Length
                || !string.Equals(value.Id, id, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("O arquivo de projeto é inválido.");
            return value;
        }

        public void Save(ProjectDocument value)
        {
            // FileFor runs first, so an invalid id throws before anything is created. Version and
            // UpdatedUtc are set on the caller's object, UpdatedUtc as round-trip UTC text that
            // List sorts by.
            string file = FileFor(value.Id), temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(folder); value.Version = 1; value.UpdatedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                File.WriteAllText(temporary, json.Serialize(value));
                // Try the existing-destination replace first; fall back to a plain
                // move when the destination doesn't exist yet.
                for (int attempt = 1; ; attempt++) try
                {
                    if (File.Exists(file)) File.Replace(temporary, file, null);
                    else File.Move(temporary, file);
                    break;
                }
                catch (System.IO.IOException) { if (attempt >= 5) throw; System.Threading.Thread.Sleep(60 * attempt); }
                catch (UnauthorizedAccessException) { if (attempt >= 5) throw; System.Threading.Thread.Sleep(60 * attempt); }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Each candidate goes through Open, so listed projects pass the same validation; non-GUID
        /// names, bad content and read errors of the caught types are skipped.
        /// </summary>
        public List<ProjectDocument> List()
        {
            List<ProjectDocument> result = new List<ProjectDocument>();
            if (!Directory.Exists(folder)) return result;
            foreach (string path in Directory.EnumerateFiles(folder, "*.json", System.IO.SearchOption.TopDirectoryOnly))
            {
                try
                {
                    ProjectDocument document = Open(Path.GetFileNameWithoutExtension(path));
                    // Only summary fields are kept, so image and edit data is not held in the
                    // list.
                    result.Add(new ProjectDocument { Id = document.Id, Kind = document.Kind, Title = document.Title, UpdatedUtc = document.UpdatedUtc, Thumbnail = document.Thumbnail });
                }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
                catch (System.IO.IOException) { }
            }
            // Round-trip UTC timestamps order chronologically as ordinal text, so the newest
            // project comes first.
            return result.OrderByDescending(doc => doc.UpdatedUtc, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// File.Delete does not fail for a missing file; an invalid id still throws from FileFor.
        /// </summary>
        public void Delete(string id) { File.Delete(FileFor(id)); }
    }
}
