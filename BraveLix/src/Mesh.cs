using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BraveLix
{
    /// <summary>
    /// A point, or a normal, in millimetres with Z up.
    /// </summary>
    internal struct Vertex
    {
        public readonly double X, Y, Z;
        public Vertex(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// Keys are ((long)min &lt;&lt; 32) | (uint)max, as VectorPrism builds them. Equality is plain;
    /// the hash folds the two halves together.
    /// </summary>
    internal sealed class EdgeKeyComparer : IEqualityComparer<long>
    {
        public static readonly EdgeKeyComparer Instance = new EdgeKeyComparer();
        public bool Equals(long a, long b) { return a == b; }
        public int GetHashCode(long key) { return (int)key ^ (int)(key >> 32) * 16777619; }
    }

    /// <summary>
    /// Triangle mesh in millimetres. Indices is a flat list, three per triangle, counter-clockwise
    /// seen from outside. Normals may be empty; Export then computes facet normals.
    /// </summary>
    internal sealed class Mesh
    {
        public string Name;
        public readonly List<Vertex> Vertices = new List<Vertex>();
        public readonly List<int> Indices = new List<int>();
        public readonly List<Vertex> Normals = new List<Vertex>();
        /// <summary>
        /// Lifts the part in the preview only; export ignores it.
        /// </summary>
        public double PreviewZ;
        public double HandleTop, BaseTop, RegionOffsetZ;
        public bool FlatCaps;

        // Kuhn split of a cube into six tetrahedra along the diagonal from corner 0 to corner 7.
        // Corner c is (c & 1, c >> 1 & 1, c >> 2 & 1). Every face is cut along the diagonal from
        // its lowest to its highest corner, so neighbouring cubes agree and the surface stays
        // closed.
        private static readonly int[][] tetrahedra = { new[] { 0, 1, 3, 7 }, new[] { 0, 1, 5, 7 }, new[] { 0, 2, 3, 7 }, new[] { 0, 2, 6, 7 }, new[] { 0, 4, 5, 7 }, new[] { 0, 4, 6, 7 } };

        /// <summary>
        /// ExactMesh wins. Otherwise the zero level of Surface is sampled on the lattice points
        /// 0..W × 0..H × 0..D, or, without a Surface, the Cells at their centres. A ring of outside
        /// samples keeps the result closed. Safe on worker threads.
        /// </summary>
        public static Mesh From(Solid solid)
        {
            if (solid.ExactMesh != null) return solid.ExactMesh();
            var mesh = new Mesh { Name = solid.Name, PreviewZ = solid.PreviewZ, HandleTop = solid.HandleTop * solid.Step, BaseTop = solid.BaseTop * solid.Step };
            var surface = solid.Surface;
            // Surface samples start at 0 and Cells at their centres, 0.5.
            double origin = surface != null ? 0 : 0.5;
            int nx = (surface != null ? solid.W + 1 : solid.W) + 2, ny = (surface != null ? solid.H + 1 : solid.H) + 2, nz = (surface != null ? solid.D + 1 : solid.D) + 2;
            var field = new float[nx * ny * nz];
            Parallel.For(0, nz, k =>
            {
                for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
                    {
                        int index = (k * ny + j) * nx + i;
                        if (i == 0 || j == 0 || k == 0 || i == nx - 1 || j == ny - 1 || k == nz - 1) { field[index] = -1; continue; }
                        field[index] = surface != null
                            ? (float)surface(i - 1 + origin, j - 1 + origin, k - 1 + origin)
                            : solid.At(i - 1, j - 1, k - 1) ? 1 : -1;
                    }
            });
            var welded = new Dictionary<long, int>(EdgeKeyComparer.Instance);
            var corner = new int[8];
            int[] inner = new int[4], outer = new int[4];
            for (int k = 0; k + 1 < nz; k++) for (int j = 0; j + 1 < ny; j++) for (int i = 0; i + 1 < nx; i++)
                    {
                        int inside = 0;
                        for (int c = 0; c < 8; c++)
                        {
                            corner[c] = ((k + (c >> 2)) * ny + j + (c >> 1 & 1)) * nx + i + (c & 1);
                            if (field[corner[c]] > 0) inside++;
                        }
                        if (inside == 0 || inside == 8) continue;
                        foreach (var tetrahedron in tetrahedra) March(mesh, welded, field, nx, ny, origin, solid, corner, tetrahedron, inner, outer);
                    }
            return mesh;
        }

        private static void March(Mesh mesh, Dictionary<long, int> welded, float[] field, int nx, int ny, double origin, Solid solid, int[] corner, int[] tetrahedron, int[] inner, int[] outer)
        {
            int ins = 0, outs = 0;
            foreach (int c in tetrahedron) if (field[corner[c]] > 0) inner[ins++] = corner[c]; else outer[outs++] = corner[c];
            if (ins == 0 || outs == 0) return;
            // Any inside-to-outside direction across the tetrahedron points out of the surface.
            Vertex from = Position(inner[0], nx, ny, origin, solid), to = Position(outer[0], nx, ny, origin, solid);
            if (ins == 1) Face(mesh, Crossing(mesh, welded, field, nx, ny, origin, solid, inner[0], outer[0]), Crossing(mesh, welded, field, nx, ny, origin, solid, inner[0], outer[1]), Crossing(mesh, welded, field, nx, ny, origin, solid, inner[0], outer[2]), from, to);
            else if (outs == 1) Face(mesh, Crossing(mesh, welded, field, nx, ny, origin, solid, inner[0], outer[0]), Crossing(mesh, welded, field, nx, ny, origin, solid, inner[1], outer[0]), Crossing(mesh, welded, field, nx, ny, origin, solid, inner[2], outer[0]), from, to);
            else
            {
                // Two inside, two outside: the crossings on edges a-c, a-d, b-d and b-c form a
                // quad in that order.
                int ac = Crossing(mesh, welded, field, nx, ny, origin, solid, inner[0], outer[0]), ad = Crossing(mesh, welded, field, nx, ny, origin, solid, inner[0], outer[1]);
                int bd = Crossing(mesh, welded, field, nx, ny, origin, solid, inner[1], outer[1]), bc = Crossing(mesh, welded, field, nx, ny, origin, solid, inner[1], outer[0]);
                Face(mesh, ac, ad, bd, from, to);
                Face(mesh, ac, bd, bc, from, to);
            }
        }

        private static Vertex Position(int index, int nx, int ny, double origin, Solid solid)
        {
            int i = index % nx, j = index / nx % ny, k = index / (nx * ny);
            return new Vertex((i - 1 + origin - solid.W / 2d) * solid.Step, (j - 1 + origin - solid.H / 2d) * solid.Step, (k - 1 + origin) * solid.Step);
        }

        /// <summary>
        /// One vertex per lattice edge, shared by every triangle that meets it. The position is
        /// kept a little off the samples so no two vertices coincide.
        /// </summary>
        private static int Crossing(Mesh mesh, Dictionary<long, int> welded, float[] field, int nx, int ny, double origin, Solid solid, int a, int b)
        {
            long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
            int found;
            if (welded.TryGetValue(key, out found)) return found;
            double t = Math.Max(1e-3, Math.Min(1 - 1e-3, field[a] / (double)(field[a] - field[b])));
            Vertex p = Position(a, nx, ny, origin, solid), q = Position(b, nx, ny, origin, solid);
            found = mesh.Vertices.Count;
            mesh.Vertices.Add(new Vertex(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t, p.Z + (q.Z - p.Z) * t));
            welded.Add(key, found);
            return found;
        }

        private static void Face(Mesh mesh, int a, int b, int c, Vertex inside, Vertex outside)
        {
            Vertex n = Normal(mesh.Vertices[a], mesh.Vertices[b], mesh.Vertices[c]);
            bool outward = n.X * (outside.X - inside.X) + n.Y * (outside.Y - inside.Y) + n.Z * (outside.Z - inside.Z) >= 0;
            mesh.Indices.Add(a); mesh.Indices.Add(outward ? b : c); mesh.Indices.Add(outward ? c : b);
        }

        /// <summary>
        /// Unnormalised: (b - a) × (c - a).
        /// </summary>
        internal static Vertex Normal(Vertex a, Vertex b, Vertex c)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            return new Vertex(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
        }

        /// <summary>
        /// Every undirected edge is used by exactly two triangles.
        /// </summary>
        public bool Closed()
        {
            var uses = new Dictionary<long, int>(EdgeKeyComparer.Instance);
            for (int t = 0; t + 2 < Indices.Count; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = Indices[t + e], b = Indices[t + (e + 1) % 3];
                    long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    int count;
                    uses.TryGetValue(key, out count);
                    uses[key] = count + 1;
                }
            return uses.Values.All(count => count == 2);
        }

        /// <summary>
        /// All triangles form one piece through shared vertices. An empty mesh is not one piece.
        /// </summary>
        public bool Connected()
        {
            if (Indices.Count == 0) return false;
            var parent = Enumerable.Range(0, Vertices.Count).ToArray();
            Func<int, int> root = null;
            root = v => { while (parent[v] != v) { parent[v] = parent[parent[v]]; v = parent[v]; } return v; };
            for (int t = 0; t + 2 < Indices.Count; t += 3)
            {
                int a = root(Indices[t]);
                parent[root(Indices[t + 1])] = a;
                parent[root(Indices[t + 2])] = a;
            }
            int first = root(Indices[0]);
            return Indices.All(v => root(v) == first);
        }
    }
}
