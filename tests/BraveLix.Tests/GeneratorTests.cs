/*
 * Exercises the geometry generators end to end, the way Studio calls them. Grey rasterises a GDI+
 * drawing on a white canvas into one brightness byte per pixel. Drawing turns that into a Mask
 * through PhotoConversion, the generators return solids, and Build makes each a Mesh and asserts
 * it is closed before any test looks further. The tests then check mesh names, order,
 * connectivity, volume and extents, read the exported STL, OBJ and 3MF files back, check that
 * StampSheet.Find returns drawings in row order, and check the messages thrown for a blank drawing
 * or a name placed away from its initial.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// The generators as Studio calls them: a drawing becomes a Mask through PhotoConversion, the
    /// generator gives solids, and Mesh.From turns each into a closed mesh (Studio.Build).
    /// </summary>
    public class GeneratorTests
    {
        /// <summary>
        /// Draws on a w-by-h bitmap cleared to white, then stores each pixel's brightness (0 to 1)
        /// scaled to 0..255, row-major at y*w+x. Black strokes give 0 and the background gives 255,
        /// so a 160-pixel square yields 25600 bytes.
        /// </summary>
        private static byte[] Grey(Action<Graphics> draw, int w, int h)
        {
            using (var bitmap = new Bitmap(w, h))
            {
                // The Graphics is disposed before any pixel is read, so every drawing call has
                // been applied to the bitmap.
                using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); draw(g); }
                var grey = new byte[w * h];
                // The cast truncates: a brightness of 0.5 gives 127.5, stored as 127.
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) grey[y * w + x] = (byte)(bitmap.GetPixel(x, y).GetBrightness() * 255);
                return grey;
            }
        }

        /// <summary>
        /// Every generator test here uses these fixed conversion arguments, so the tests differ
        /// only in what they draw.
        /// </summary>
        internal static Mask Drawing(Action<Graphics> draw, int size = 160)
        {
            return PhotoConversion.Convert(Grey(draw, size, size), size, size, 14, PhotoConversion.Artwork, 50, 128, false);
        }

        /// <summary>
        /// A 12-pixel black outline of a 90-pixel circle centred at (80, 80) in the 160-pixel
        /// canvas: a closed loop with a hole in the middle.
        /// </summary>
        internal static Mask Ring() { return Drawing(g => { using (var pen = new Pen(Color.Black, 12)) g.DrawEllipse(pen, 35, 35, 90, 90); }); }

        /// <summary>
        /// Keeps the solids' order, so callers can index the meshes by position; any mesh that is
        /// not closed fails the test with its name.
        /// </summary>
        internal static List<Mesh> Build(IEnumerable<Solid> solids)
        {
            var meshes = solids.Select(Mesh.From).ToList();
            Assert.All(meshes, m => Assert.True(m.Closed(), m.Name + " is open"));
            return meshes;
        }

        /// <summary>
        /// Max minus min along one axis; LINQ's Max throws on an empty sequence.
        /// </summary>
        private static double Extent(IEnumerable<Vertex> points, Func<Vertex, double> axis) { return points.Max(axis) - points.Min(axis); }

        /// <summary>
        /// Binary STL layout: an 80-byte header, a 32-bit triangle count, then 50 bytes per
        /// triangle (a 12-byte normal, three vertices of three floats, a 2-byte attribute). Normals
        /// are skipped and vertices are kept three per triangle, with repeats.
        /// </summary>
        private static List<Vertex> ReadStl(string path, out int triangles)
        {
            var points = new List<Vertex>();
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadBytes(80);
                triangles = (int)reader.ReadUInt32();
                for (int t = 0; t < triangles; t++)
                {
                    reader.ReadBytes(12);
                    for (int v = 0; v < 3; v++) points.Add(new Vertex(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    reader.ReadUInt16();
                }
            }
            return points;
        }

        [Fact]
        public void StampBecomesOneClosedMeshThatStlKeeps()
        {
            var solids = Solid.Generate(Ring(), 23, 4, 5, 1.4, true, true, handleHeight: 8, handleWidth: 18, handleStyle: 14);
            // Single also asserts that these settings give exactly one solid.
            var stamp = Build(solids).Single();
            Assert.Equal("carimbo", stamp.Name);
            Assert.True(stamp.Connected());
            // Triangles wind counter-clockwise seen from outside, so the signed volume is positive.
            double volume = 0;
            for (int t = 0; t < stamp.Indices.Count; t += 3)
            {
                Vertex a = stamp.Vertices[stamp.Indices[t]], b = stamp.Vertices[stamp.Indices[t + 1]], c = stamp.Vertices[stamp.Indices[t + 2]];
                // Adds det[a, b, c] / 6, the signed volume of the tetrahedron the triangle forms
                // with the origin; over a closed surface the origin cancels out. For a=(1,0,0),
                // b=(0,1,0), c=(0,0,1), only the first term is nonzero: 1*(1*1-0)/6 = 1/6.
                volume += (a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X)) / 6;
            }
            // The upper bound is a cylinder of radius 11.5 and height 17, π*11.5²*17 ≈ 7063.
            Assert.InRange(volume, 1500, Math.PI * 11.5 * 11.5 * 17);
            // A random file name keeps concurrent runs apart; the finally removes the file even
            // when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stl");
            try
            {
                // A rotation of 0 lets the read points be compared with the mesh's own extents.
                Export.Write(path, stamp, 0);
                int triangles;
                var read = ReadStl(path, out triangles);
                Assert.Equal(stamp.Indices.Count / 3, triangles);
                // Three decimals, because STL stores single-precision floats.
                Assert.Equal(Extent(stamp.Vertices, v => v.X), Extent(read, v => v.X), 3);
                Assert.Equal(Extent(stamp.Vertices, v => v.Z), Extent(read, v => v.Z), 3);
                // About 23 mm across, handle plus base plus relief tall.
                Assert.InRange(Extent(read, v => v.X), 21, 24);
                Assert.InRange(Extent(read, v => v.Z), 15, 18);
            }
            finally { File.Delete(path); }
        }
    
        [Fact]
        public void CutterAndEjectorAreClosed()
        {
            // A filled disc rather than the ring, with both flags false, yields two solids, whose
            // names and order are checked below.
            var meshes = Build(Solid.Generate(Drawing(g => g.FillEllipse(Brushes.Black, 30, 30, 100, 100)), 40, 4, 10, 1.2, false, false,
                cutterOptions: new CutterOptions { Style = 1, StemHeight = 6, GripHeight = 2 }));
            Assert.Equal(new[] { "cortador", "ejetor" }, meshes.Select(m => m.Name));
        }

        [Fact]
        public void RigidAndSiliconeMoldsAreClosed()
        {
            // Both molds use the same ring and sizes; only the silicone options differ.
            var rigid = Build(new[] { Solid.GenerateMold(Ring(), 30, 3, 8, 2.4, 2.7, new MoldOptions()) }).Single();
            var silicone = Build(new[] { Solid.GenerateMold(Ring(), 30, 3, 8, 2.4, 2.7, new MoldOptions { Silicone = true, SiliconeGap = 4, SiliconeCover = 2 }) }).Single();
            Assert.Equal("forma", rigid.Name);
            Assert.Equal("caixa_silicone", silicone.Name);
            // The silicone box must reach further along +X than the rigid mold.
            Assert.True(silicone.Vertices.Max(v => v.X) > rigid.Vertices.Max(v => v.X));
        }

        [Fact]
        public void LetteringGivesInitialAndOnePieceName()
        {
            var meshes = Build(Lettering.Generate(new LetteringSettings { Name = "Sofia", Initial = "S", Height = 40, BaseDepth = 8, NameRise = 4, Insertion = 2 }));
            Assert.Contains(meshes, m => m.Name == "inicial");
            // Single also asserts that exactly one mesh carries this name.
            Assert.True(meshes.Single(m => m.Name == "nome").Connected());
        }

        [Fact]
        public void ModularCutterMakesOneCutterPerColour()
        {
            const int size = 120;
            var rgb = new byte[size * size * 3];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    int i = (y * size + x) * 3;
                    // Red is a disc centred at (40, 60) with radius about 24.5 (600 is r squared).
                    // Blue is x 71..104 by y 41..79, taken only where the pixel is not red. Every
                    // other pixel is white.
                    bool red = (x - 40) * (x - 40) + (y - 60) * (y - 60) < 600, blue = !red && x > 70 && x < 105 && y > 40 && y < 80;
                    // Red pixels are (220, 30, 30), blue pixels (30, 30, 255) and the background
                    // (255, 255, 255).
                    rgb[i] = (byte)(red ? 220 : blue ? 30 : 255); rgb[i + 1] = (byte)(red || blue ? 30 : 255); rgb[i + 2] = (byte)(red ? 30 : 255);
                }
            var meshes = Build(ModularCutter.Generate(rgb, size, size, 40, 3, 8, 1.2, 2.7, new CutterOptions()));
            // Two colour regions give two cutters; the white background gives none, as the count
            // shows.
            Assert.Equal(2, meshes.Count);
            Assert.All(meshes, m => Assert.StartsWith("cortador-", m.Name));
            // A colour region can reach the frame; its border cells keep their value after one pass.
            var edge = new Mask(4, 4);
            edge.Data[0] = true;
            // Only the corner cell is set, and Coverage(1) must still report 1 for it.
            Assert.Equal(1f, edge.Coverage(1)[0]);
        }

        [Fact]
        public void StampComponentsAndPinnedSplitAreClosed()
        {
            // [0] takes the first solid; the test needs its Step and its Split.
            var stamp = Solid.Generate(Ring(), 20, 4, 4, 1.4, true, true, handleHeight: 8, handleWidth: 16)[0];
            // Components returns the parts in this fixed order, each one closed.
            Assert.Equal(new[] { "desenho", "base", "cabo" }, Build(stamp.Components()).Select(m => m.Name));
            // Without a pin the halves meet at the cut plane and neither crosses it.
            var plain = Build(stamp.Split(true, 50, false, 2, 0.2));
            // The cut plane is taken as the lowest X of the second half.
            double plane = plain[1].Vertices.Min(v => v.X);
            // The first half may stop up to half a Step short of the plane, but never past it.
            Assert.InRange(plain[0].Vertices.Max(v => v.X), plane - stamp.Step / 2, plane);
            // The pin of the first half reaches past the plane, 85% of its 2 mm diameter; the
            // second half keeps to its side.
            var halves = Build(stamp.Split(true, 50, true, 2, 0.2));
            Assert.Equal(new[] { "carimbo-A", "carimbo-B" }, halves.Select(m => m.Name));
            // 85% of 2 mm is 1.7, which falls inside 1.2..2.2.
            Assert.InRange(halves[0].Vertices.Max(v => v.X) - plane, 1.2, 2.2);
            Assert.InRange(halves[1].Vertices.Min(v => v.X), plane - 1e-6, plane + stamp.Step / 2);
        }

        [Fact]
        public void SheetSplitsIntoOneStampPerDrawingInRowOrder()
        {
            // Three drawings in the upper row and two in the lower one, drawn out of order.
            var drawings = new[] { new Rectangle(250, 150, 60, 60), new Rectangle(40, 30, 60, 60), new Rectangle(250, 30, 60, 60), new Rectangle(40, 150, 60, 60), new Rectangle(145, 35, 60, 50) };
            var sheet = Grey(g => { foreach (var r in drawings) g.FillEllipse(Brushes.Black, r); }, 360, 240);
            var found = StampSheet.Find(sheet, 360, 240);
            // Row by row, left to right: the upper row at x 40, 145 and 250 (indices 1, 4, 2),
            // then the lower row at x 40 and 250 (indices 3, 0).
            var expected = new[] { drawings[1], drawings[4], drawings[2], drawings[3], drawings[0] };
            Assert.Equal(expected.Length, found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                // Containment both ways, each rectangle grown by 3, means the found bounds match
                // the drawn ones within 3 pixels on every side.
                Assert.True(Rectangle.Inflate(expected[i], 3, 3).Contains(found[i]), found[i] + " is not drawing " + i);
                Assert.True(Rectangle.Inflate(found[i], 3, 3).Contains(expected[i]), found[i] + " misses part of drawing " + i);
            }
            // A single drawing is not a sheet: fewer than two give no grid.
            Assert.Empty(StampSheet.Find(Grey(g => g.FillEllipse(Brushes.Black, drawings[1]), 360, 240), 360, 240));
        }

        [Fact]
        public void ObjAnd3mfHoldTheRotatedMesh()
        {
            // Wick is turned off; the export checks only count and compare vertices and triangles.
            var mesh = Build(new[] { Solid.GenerateMold(Ring(), 20, 2, 4, 2, 2.7, new MoldOptions { Wick = false }) }).Single();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Export.Write(Path.Combine(folder, "a.obj"), mesh, 90);
                var lines = File.ReadAllLines(Path.Combine(folder, "a.obj"));
                // One "v " line per vertex and one "f " line per triangle, so the writer neither
                // merges nor splits vertices.
                Assert.Equal(mesh.Vertices.Count, lines.Count(l => l.StartsWith("v ")));
                Assert.Equal(mesh.Indices.Count / 3, lines.Count(l => l.StartsWith("f ")));
                // Parsed with the invariant culture so that a decimal point reads the same under
                // any machine locale.
                var first = lines.First(l => l.StartsWith("v ")).Split(' ').Skip(1).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // 90 degrees about Z: (x, y) becomes (-y, x).
                Assert.Equal(-mesh.Vertices[0].Y, first[0], 6);
                Assert.Equal(mesh.Vertices[0].X, first[1], 6);
                Export.Write(Path.Combine(folder, "a.3mf"), mesh, 0);
                // A 3MF file is a zip archive; the model and the content-types entry are read from
                // it directly.
                using (var zip = ZipFile.OpenRead(Path.Combine(folder, "a.3mf")))
                {
                    var model = System.Xml.Linq.XDocument.Load(zip.GetEntry("3D/3dmodel.model").Open());
                    // Every triangle element is counted wherever it sits in the model XML.
                    Assert.Equal(mesh.Indices.Count / 3, model.Descendants().Count(e => e.Name.LocalName == "triangle"));
                    Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void GeneratorsRefuseAnEmptyDrawingAndALooseName()
        {
            // Nothing is drawn, so the mask holds only the white background.
            var blank = Drawing(g => { });
            Assert.Equal("O desenho precisa de traços visíveis.", Assert.Throws<InvalidOperationException>(() => Solid.Generate(blank, 23, 4, 5, 1.4, true, true)).Message);
            // A null MoldOptions is passed too; the blank drawing must still produce the
            // exception.
            Assert.Throws<InvalidOperationException>(() => Solid.GenerateMold(blank, 30, 3, 8, 2.4, 2.7, null));
            // X = 200 moves the name away from the initial while every other setting matches the
            // lettering test that succeeds.
            var loose = new LetteringSettings { Name = "Sofia", Initial = "S", Height = 40, BaseDepth = 8, NameRise = 4, Insertion = 2, X = 200 };
            Assert.Equal("O nome precisa cruzar a inicial para encaixar. Ajuste sua posição em X ou Y.", Assert.Throws<InvalidOperationException>(() => Lettering.Generate(loose)).Message);
        }
}
}
