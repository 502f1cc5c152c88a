using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace BraveLix
{
    /// <summary>
    /// The 3D preview: a WPF Viewport3D with ModelGizmo laid over it, hosted in WinForms. The left
    /// button orbits, or drags a gizmo handle, the name or the initial; the right or middle button
    /// pans and the wheel zooms. It never edits settings itself; owners react to PoseEdited,
    /// NameMoved, InitialMoved and StampPicked.
    /// </summary>
    internal sealed class Viewer : WinForms.UserControl
    {
        public event Action<ModelPose> PoseEdited;
        public event Action<Vector3D> NameMoved;
        /// <summary>
        /// dx and dy in millimetres, and the new initial size in percent.
        /// </summary>
        public event Action<double, double, double> InitialMoved;
        public event Action<int> StampPicked;
        public bool UniformScale;
        public double InitialSize = 100, MinimumNameMoveZ, MaximumNameMoveZ;
        private readonly ElementHost host;
        private readonly Grid root = new Grid();
        private readonly Viewport3D view = new Viewport3D { ClipToBounds = true };
        private readonly ModelGizmo gizmo = new ModelGizmo();
        private readonly PerspectiveCamera camera = new PerspectiveCamera { FieldOfView = 40, NearPlaneDistance = 0.5, FarPlaneDistance = 20000 };
        private readonly ModelVisual3D world = new ModelVisual3D();
        private readonly Model3DGroup parts = new Model3DGroup();
        private readonly Transform3DGroup placement = new Transform3DGroup();
        private readonly ScaleTransform3D scaling = new ScaleTransform3D();
        private readonly TranslateTransform3D shifting = new TranslateTransform3D();
        private readonly AxisAngleRotation3D turning = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        private readonly Dictionary<GeometryModel3D, int> pieceOf = new Dictionary<GeometryModel3D, int>();
        private List<Mesh> meshes = new List<Mesh>();
        private int selected = -1, focus = -1;
        private bool overview;
        private ModelPose pose = ModelPose.Identity, startPose;
        private Color initialColor = Color.FromRgb(216, 139, 174), nameColor = Color.FromRgb(255, 241, 247);
        private double yaw = -35, pitch = 32, distance = 120;
        private Point3D target;
        // What the left button is doing: 0 orbit, 1 gizmo, 2 name, 3 initial; panning is separate.
        private int dragging = -1;
        private bool panning;
        private Point start, last;
        private Point3D grabbed;
        private Vector3D moved;
        private double grow = 1;

        public Viewer()
        {
            BackColor = StarTheme.Viewport;
            root.Background = new SolidColorBrush(Color.FromRgb(StarTheme.Viewport.R, StarTheme.Viewport.G, StarTheme.Viewport.B));
            view.Camera = camera;
            placement.Children.Add(scaling);
            placement.Children.Add(shifting);
            placement.Children.Add(new RotateTransform3D(turning));
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(88, 90, 96)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(200, 200, 196), new Vector3D(-0.5, -0.7, -1)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(96, 100, 112), new Vector3D(0.6, 0.8, 0.4)));
            var scene = new Model3DGroup();
            scene.Children.Add(lights);
            scene.Children.Add(parts);
            world.Content = scene;
            view.Children.Add(world);
            root.Children.Add(view);
            root.Children.Add(gizmo);
            root.MouseDown += PointerDown;
            root.MouseMove += PointerMove;
            root.MouseUp += PointerUp;
            root.MouseWheel += (s, e) => { distance = Math.Max(2, Math.Min(5000, distance * Math.Pow(1.2, -e.Delta / 120.0))); Aim(); };
            root.LostMouseCapture += (s, e) => { if (dragging >= 0) CancelDrag(); panning = false; };
            root.SizeChanged += (s, e) => DrawGizmo();
            host = new ElementHost { Dock = WinForms.DockStyle.Fill, Child = root };
            Controls.Add(host);
            Aim();
        }

        /// <summary>
        /// ModelGizmo's mode: 0 none, 1 move arrows, 2 scale box, 3 box only.
        /// </summary>
        public int GizmoMode { get { return gizmo.Mode; } set { gizmo.Mode = value; DrawGizmo(); } }

        public bool StampOverview { set { overview = value; } }

        public int StampFocus { set { focus = value; } }

        /// <summary>
        /// A live transform of every part; nothing is rebuilt.
        /// </summary>
        public void SetPose(ModelPose value)
        {
            pose = value;
            scaling.ScaleX = value.Scale.X; scaling.ScaleY = value.Scale.Y; scaling.ScaleZ = value.Scale.Z;
            shifting.OffsetX = value.Shift.X; shifting.OffsetY = value.Shift.Y; shifting.OffsetZ = value.Shift.Z;
            DrawGizmo();
        }

        /// <summary>
        /// About +Z, in degrees, after the pose, as export applies it.
        /// </summary>
        public void Rotate(double degrees) { turning.Angle = degrees; DrawGizmo(); }

        /// <summary>
        /// Shows a copy of the list; selected -1 shows every part alike, otherwise the others are
        /// dimmed. The camera stays where it is.
        /// </summary>
        public void ShowMeshes(List<Mesh> next, int selectedPart)
        {
            meshes = next.ToList(); selected = selectedPart;
            parts.Children.Clear(); pieceOf.Clear();
            // A focused stamp of a batch is shown alone; the overview lays the stamps out in rows.
            var shown = Enumerable.Range(0, meshes.Count).Where(i => overview || focus < 0 || i == focus).ToList();
            int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(shown.Count)));
            double cell = overview ? shown.Select(i => Extent(meshes[i])).DefaultIfEmpty(0).Max() * 1.25 + 4 : 0;
            for (int n = 0; n < shown.Count; n++)
            {
                int index = shown[n];
                var mesh = meshes[index];
                if (mesh.Vertices.Count == 0) continue;
                var offset = overview ? new Vector3D((n % columns - (columns - 1) / 2.0) * cell, -(n / columns) * cell, 0) : new Vector3D();
                var model = new GeometryModel3D(Geometry(mesh, offset), null);
                Tint(model, mesh.Name, index);
                parts.Children.Add(model);
                pieceOf[model] = index;
                if (focus >= 0 && index == focus) parts.Children.Add(Frame(mesh, offset));
            }
            // Stamps carry their own placement, so the pose and angle don't apply to the overview.
            parts.Transform = overview ? Transform3D.Identity : placement;
            DrawGizmo();
        }

        public void SetLetteringColors(Drawing.Color initial, Drawing.Color name)
        {
            initialColor = Color.FromRgb(initial.R, initial.G, initial.B);
            nameColor = Color.FromRgb(name.R, name.G, name.B);
            foreach (var pair in pieceOf) Tint(pair.Key, meshes[pair.Value].Name, pair.Value);
        }

        /// <summary>
        /// Frames what is shown from the default angle.
        /// </summary>
        public void ResetView()
        {
            yaw = -35; pitch = 32;
            Frame(Bounds3D());
        }

        /// <summary>
        /// Looks up at the selected ejector from below, where its marking relief is.
        /// </summary>
        public void ViewMarkingFace()
        {
            yaw = -90; pitch = -70;
            Frame(Bounds3D());
        }

        /// <summary>
        /// The rendered view as a GDI+ bitmap; the caller disposes it.
        /// </summary>
        public Drawing.Bitmap Snapshot()
        {
            int w = Math.Max(1, (int)Math.Ceiling(root.ActualWidth)), h = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
            if (root.ActualWidth < 1 || root.ActualHeight < 1)
            {
                w = 480; h = 360;
                root.Measure(new Size(w, h)); root.Arrange(new Rect(0, 0, w, h)); root.UpdateLayout();
            }
            var image = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            image.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            stream.Position = 0;
            using (var decoded = new Drawing.Bitmap(stream)) return new Drawing.Bitmap(decoded);
        }

        private static double Extent(Mesh mesh)
        {
            if (mesh.Vertices.Count == 0) return 0;
            return Math.Max(mesh.Vertices.Max(v => v.X) - mesh.Vertices.Min(v => v.X), mesh.Vertices.Max(v => v.Y) - mesh.Vertices.Min(v => v.Y));
        }

        /// <summary>
        /// PreviewZ lifts the part here only. Given normals are used; otherwise flat-capped parts
        /// get one normal per face and the rest are smoothed across shared vertices.
        /// </summary>
        private static MeshGeometry3D Geometry(Mesh mesh, Vector3D offset)
        {
            var geometry = new MeshGeometry3D();
            Func<Vertex, Point3D> place = v => new Point3D(v.X + offset.X, v.Y + offset.Y, v.Z + mesh.PreviewZ + offset.Z);
            if (mesh.FlatCaps && mesh.Normals.Count != mesh.Vertices.Count)
            {
                for (int t = 0; t + 2 < mesh.Indices.Count; t += 3)
                {
                    Vertex a = mesh.Vertices[mesh.Indices[t]], b = mesh.Vertices[mesh.Indices[t + 1]], c = mesh.Vertices[mesh.Indices[t + 2]];
                    var n = Mesh.Normal(a, b, c);
                    foreach (var v in new[] { a, b, c }) { geometry.Positions.Add(place(v)); geometry.Normals.Add(new Vector3D(n.X, n.Y, n.Z)); geometry.TriangleIndices.Add(geometry.Positions.Count - 1); }
                }
                return geometry;
            }
            foreach (var v in mesh.Vertices) geometry.Positions.Add(place(v));
            foreach (int i in mesh.Indices) geometry.TriangleIndices.Add(i);
            if (mesh.Normals.Count == mesh.Vertices.Count) foreach (var n in mesh.Normals) geometry.Normals.Add(new Vector3D(n.X, n.Y, n.Z));
            else
            {
                // Each face adds its area-weighted normal to its three corners.
                var sum = new Vector3D[mesh.Vertices.Count];
                for (int t = 0; t + 2 < mesh.Indices.Count; t += 3)
                {
                    var n = Mesh.Normal(mesh.Vertices[mesh.Indices[t]], mesh.Vertices[mesh.Indices[t + 1]], mesh.Vertices[mesh.Indices[t + 2]]);
                    for (int k = 0; k < 3; k++) sum[mesh.Indices[t + k]] += new Vector3D(n.X, n.Y, n.Z);
                }
                foreach (var n in sum) { var unit = n; if (unit.Length > 0) unit.Normalize(); geometry.Normals.Add(unit); }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// The initial and the name take the lettering colours; objects, paints and modular
        /// cutters the RRGGBB their names carry; the rest a light neutral. Unselected parts are
        /// dimmed while one is selected.
        /// </summary>
        private void Tint(GeometryModel3D model, string name, int index)
        {
            Color color = Color.FromRgb(214, 218, 226);
            string bare = name ?? "";
            if (bare.EndsWith("-A") || bare.EndsWith("-B")) bare = bare.Substring(0, bare.Length - 2);
            if (bare == "inicial") color = initialColor;
            else if (bare == "nome") color = nameColor;
            else
            {
                int rgb;
                string code = bare.Split('-').LastOrDefault(part => part.Length == 6 && int.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb));
                if (code != null) { rgb = int.Parse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture); color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb); }
            }
            bool dim = selected >= 0 && index != selected && !overview;
            if (dim) color = Color.FromArgb(70, color.R, color.G, color.B);
            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
            if (!dim) material.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), 30));
            if (selected >= 0 && index == selected && meshes.Count > 1) material.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(40, StarTheme.Accent.R, StarTheme.Accent.G, StarTheme.Accent.B))));
            model.Material = material;
            model.BackMaterial = material;
        }

        /// <summary>
        /// A flat accent rectangle around the focused stamp, just under its lowest point.
        /// </summary>
        private static GeometryModel3D Frame(Mesh mesh, Vector3D offset)
        {
            double x0 = mesh.Vertices.Min(v => v.X) - 2 + offset.X, x1 = mesh.Vertices.Max(v => v.X) + 2 + offset.X;
            double y0 = mesh.Vertices.Min(v => v.Y) - 2 + offset.Y, y1 = mesh.Vertices.Max(v => v.Y) + 2 + offset.Y, z = mesh.Vertices.Min(v => v.Z) + mesh.PreviewZ - 0.2;
            var geometry = new MeshGeometry3D();
            const double w = 0.8;
            foreach (var r in new[] { new Rect(x0, y0, x1 - x0, w), new Rect(x0, y1 - w, x1 - x0, w), new Rect(x0, y0, w, y1 - y0), new Rect(x1 - w, y0, w, y1 - y0) })
            {
                int b = geometry.Positions.Count;
                geometry.Positions.Add(new Point3D(r.Left, r.Top, z)); geometry.Positions.Add(new Point3D(r.Right, r.Top, z));
                geometry.Positions.Add(new Point3D(r.Right, r.Bottom, z)); geometry.Positions.Add(new Point3D(r.Left, r.Bottom, z));
                foreach (int i in new[] { 0, 1, 2, 0, 2, 3 }) geometry.TriangleIndices.Add(b + i);
            }
            var accent = new EmissiveMaterial(new SolidColorBrush(Color.FromRgb(StarTheme.Accent.R, StarTheme.Accent.G, StarTheme.Accent.B)));
            return new GeometryModel3D(geometry, accent) { BackMaterial = accent };
        }

        /// <summary>
        /// The bounds of what is shown, after the pose and the angle.
        /// </summary>
        private Rect3D Bounds3D() { return parts.Children.Count == 0 ? Rect3D.Empty : parts.Bounds; }

        private void Frame(Rect3D box)
        {
            if (box.IsEmpty) { target = new Point3D(); distance = 120; }
            else
            {
                target = new Point3D(box.X + box.SizeX / 2, box.Y + box.SizeY / 2, box.Z + box.SizeZ / 2);
                double radius = Math.Max(1, Math.Sqrt(box.SizeX * box.SizeX + box.SizeY * box.SizeY + box.SizeZ * box.SizeZ) / 2);
                distance = radius / Math.Sin(camera.FieldOfView * Math.PI / 360) * 1.15;
            }
            Aim();
        }

        private Vector3D Forward()
        {
            double y = yaw * Math.PI / 180, p = pitch * Math.PI / 180;
            // From the camera toward the target: the camera sits south-west above the target.
            return -new Vector3D(Math.Cos(p) * Math.Sin(y), -Math.Cos(p) * Math.Cos(y), Math.Sin(p));
        }

        private void Aim()
        {
            var forward = Forward();
            camera.Position = target - forward * distance;
            camera.LookDirection = forward;
            camera.UpDirection = new Vector3D(0, 0, 1);
            DrawGizmo();
        }

        private Point Project(Point3D p)
        {
            var transform = world.TransformToAncestor(view);
            Point screen;
            return transform != null && transform.TryTransform(p, out screen) ? screen : new Point(double.NaN, double.NaN);
        }

        /// <summary>
        /// Redrawn after every change of camera, pose, angle, parts or mode. The box is the posed
        /// parts' bounds; the handles follow the angle through the projection.
        /// </summary>
        private void DrawGizmo()
        {
            if (overview || parts.Children.Count == 0) { gizmo.Draw(Rect3D.Empty, Project, pose.Scale); return; }
            var rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), turning.Angle));
            var posed = new Transform3DGroup();
            posed.Children.Add(new ScaleTransform3D(pose.Scale)); posed.Children.Add(new TranslateTransform3D(pose.Shift));
            Rect3D box = Rect3D.Empty;
            foreach (var model in pieceOf.Keys) box.Union(posed.TransformBounds(model.Bounds));
            gizmo.Draw(box, p => Project(rotation.Transform(p)), pose.Scale);
        }

        /// <summary>
        /// Where the ray through a screen point meets the horizontal plane at height z.
        /// </summary>
        private Point3D? OnPlane(Point point, double z)
        {
            double w = Math.Max(1, root.ActualWidth), h = Math.Max(1, root.ActualHeight);
            var forward = camera.LookDirection; forward.Normalize();
            var right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
            var up = Vector3D.CrossProduct(right, forward);
            // FieldOfView is horizontal.
            double half = Math.Tan(camera.FieldOfView * Math.PI / 360);
            var ray = forward + right * ((2 * point.X / w - 1) * half) + up * ((1 - 2 * point.Y / h) * half * h / w);
            if (Math.Abs(ray.Z) < 1e-9) return null;
            double t = (z - camera.Position.Z) / ray.Z;
            return t > 0 ? camera.Position + ray * t : (Point3D?)null;
        }

        private int Hit(Point point)
        {
            int found = -1;
            VisualTreeHelper.HitTest(view, null, result =>
            {
                var mesh = result as RayMeshGeometry3DHitTestResult;
                if (mesh != null && mesh.ModelHit is GeometryModel3D && pieceOf.TryGetValue((GeometryModel3D)mesh.ModelHit, out found)) return HitTestResultBehavior.Stop;
                found = -1;
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(point));
            return found;
        }

        private void PointerDown(object sender, MouseButtonEventArgs e)
        {
            start = last = e.GetPosition(root);
            root.CaptureMouse();
            if (e.ChangedButton != MouseButton.Left) { panning = true; return; }
            if (!overview && gizmo.Mode != 0 && gizmo.Begin(start)) { dragging = 1; startPose = pose; return; }
            int piece = Hit(start);
            string name = piece >= 0 ? meshes[piece].Name : null;
            if (overview && piece >= 0) { root.ReleaseMouseCapture(); if (StampPicked != null) StampPicked(piece); return; }
            if (name == "nome" || name == "inicial")
            {
                var plane = OnPlane(start, meshes[piece].Vertices.Max(v => v.Z) * pose.Scale.Z + pose.Shift.Z);
                if (plane != null) { dragging = name == "nome" ? 2 : 3; grabbed = plane.Value; moved = new Vector3D(); grow = 1; return; }
            }
            dragging = 0;
        }

        private void PointerMove(object sender, MouseEventArgs e)
        {
            var point = e.GetPosition(root);
            double dx = point.X - last.X, dy = point.Y - last.Y;
            last = point;
            if (panning)
            {
                var forward = camera.LookDirection; forward.Normalize();
                var right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
                var up = Vector3D.CrossProduct(right, forward);
                double perPixel = distance * Math.Tan(camera.FieldOfView * Math.PI / 360) * 2 / Math.Max(1, root.ActualWidth);
                target += (-right * dx + up * dy) * perPixel;
                Aim();
                return;
            }
            if (dragging == 0) { yaw += dx * 0.5; pitch = Math.Max(-89, Math.Min(89, pitch + dy * 0.5)); Aim(); }
            else if (dragging == 1 && gizmo.DragAxis >= 0)
            {
                SetPose(startPose.Adjust(gizmo.Mode, gizmo.DragAxis, gizmo.Amount(point), UniformScale));
                if (PoseEdited != null) PoseEdited(pose);
            }
            else if (dragging >= 2) Slide(point);
        }

        /// <summary>
        /// Name and initial drags move on the plane of their top; Shift moves the name up and down
        /// within its limits, and Ctrl scales the initial. The part follows the pointer until the
        /// button is released.
        /// </summary>
        private void Slide(Point point)
        {
            int piece = meshes.FindIndex(m => m.Name == (dragging == 2 ? "nome" : "inicial"));
            if (piece < 0) return;
            if (dragging == 2 && Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                double perPixel = distance * Math.Tan(camera.FieldOfView * Math.PI / 360) * 2 / Math.Max(1, root.ActualWidth);
                moved.Z = Math.Max(MinimumNameMoveZ, Math.Min(MaximumNameMoveZ, (start.Y - point.Y) * perPixel / Math.Max(1e-6, pose.Scale.Z)));
            }
            else if (dragging == 3 && Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) grow = Math.Max(0.1, Math.Min(8, Math.Exp((start.Y - point.Y) / 95)));
            else
            {
                var plane = OnPlane(point, grabbed.Z);
                if (plane == null) return;
                // The drag is measured in world space, then turned back through the angle and the
                // pose scale into the part's own millimetres.
                double a = -turning.Angle * Math.PI / 180, wx = plane.Value.X - grabbed.X, wy = plane.Value.Y - grabbed.Y;
                moved.X = (wx * Math.Cos(a) - wy * Math.Sin(a)) / Math.Max(1e-6, pose.Scale.X);
                moved.Y = (wx * Math.Sin(a) + wy * Math.Cos(a)) / Math.Max(1e-6, pose.Scale.Y);
            }
            var model = pieceOf.First(pair => pair.Value == piece).Key;
            var follow = new Transform3DGroup();
            var box = model.Geometry.Bounds;
            follow.Children.Add(new ScaleTransform3D(grow, grow, 1, box.X + box.SizeX / 2, box.Y + box.SizeY / 2, 0));
            follow.Children.Add(new TranslateTransform3D(moved));
            model.Transform = follow;
        }

        private void PointerUp(object sender, MouseButtonEventArgs e)
        {
            int done = dragging;
            panning = false; dragging = -1;
            gizmo.End();
            root.ReleaseMouseCapture();
            if (done == 2 && moved.Length > 1e-6 && NameMoved != null) NameMoved(moved);
            else if (done == 3 && (moved.Length > 1e-6 || Math.Abs(grow - 1) > 1e-6) && InitialMoved != null) InitialMoved(moved.X, moved.Y, InitialSize * grow);
            // With no owner to rebuild the parts, a dragged piece goes back to its place.
            if (done >= 2) foreach (var model in pieceOf.Keys) model.Transform = Transform3D.Identity;
        }

        private void CancelDrag()
        {
            dragging = -1; gizmo.End();
            foreach (var model in pieceOf.Keys) model.Transform = Transform3D.Identity;
        }
    }
}
