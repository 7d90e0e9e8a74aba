// Stand-in for the CAD host's RhinoCommon geometry (polygon mesh of triangles and quads).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A, B, C, D;

        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public bool IsQuad => C != D;
    }

    public class MeshingParameters
    {
        public static MeshingParameters DefaultAnalysisMesh => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }

        // The mapping given to SetTextureCoordinates, kept as given.
        internal Rhino.Render.TextureMapping TextureMapping;
        internal Transform TextureMappingTransform;

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public bool IsClosed => Faces.Count > 0 && EdgeMap(out _).Values.All(l => l.Count != 1);

        /// <summary>
        /// The meshing parameters are ignored here: each patch comes back as an unrefined copy, and
        /// a brep with no patches gives null.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null || brep.Patches.Count == 0) return null;
            return brep.Patches.Select(p => (Mesh)p.Duplicate()).ToArray();
        }

        public static Mesh CreateFromSurface(Surface surface) => surface?.ToMesh();

        // The control net itself, not subdivided.
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => (Mesh)subd?.ControlNet.Duplicate();

        // The outer boundary with the inner boundaries as holes, triangulated by ear clipping with
        // upward-facing triangles; no interior points are added and the other arguments are not used.
        public static Mesh CreatePatch(Polyline outerBoundary, double angleToleranceRadians, Surface pullbackSurface,
            IEnumerable<Curve> innerBoundaryCurves, IEnumerable<Curve> innerBothSideCurves, IEnumerable<Point3d> innerPoints,
            bool trimback, int divisions)
        {
            var pts = new List<Point3d>();
            List<int> AddRing(Polyline pl)
            {
                var n = pl.IsClosed ? pl.Count - 1 : pl.Count;
                pts.AddRange(pl.Take(n));
                return Enumerable.Range(pts.Count - n, n).ToList();
            }
            var outer = AddRing(outerBoundary);
            var holes = (innerBoundaryCurves ?? Enumerable.Empty<Curve>()).Select(c => AddRing(c.Points)).ToList();
            var tris = Triangulation.Triangulate(pts, outer, holes, true);
            if (tris == null) return null;
            var mesh = new Mesh();
            mesh.Vertices.AddVertices(pts);
            mesh.Faces.AddFaces(tris.Select(t => new MeshFace(t[0], t[1], t[2])));
            return mesh;
        }

        public void Append(Mesh other)
        {
            var offset = Vertices.Count;
            if (Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count)
                Normals.AddRange(other.Normals);
            else
                Normals.Clear();
            if (FaceNormals.Count == Faces.Count && other.FaceNormals.Count == other.Faces.Count)
                FaceNormals.AddRange(other.FaceNormals);
            else
                FaceNormals.Clear();
            Vertices.AddRange(other.Vertices);
            Faces.AddRange(other.Faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            foreach (var m in meshes) Append(m);
        }

        public void CopyFrom(Mesh other)
        {
            Vertices.Clear();
            Faces.Clear();
            Normals.Clear();
            FaceNormals.Clear();
            Append(other);
            TextureMapping = other.TextureMapping;
            TextureMappingTransform = other.TextureMappingTransform;
        }

        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m.CopyFrom(this);
            return m;
        }

        public override bool Transform(Transform xf)
        {
            for (int i = 0; i < Vertices.Count; i++)
                Vertices[i] = ToPoint3f(xf * (Point3d)Vertices[i]);
            // Normals go through the inverse transpose of the linear part.
            if (Normals.Count > 0 && xf.TryGetInverse(out var inv))
            {
                for (int i = 0; i < Normals.Count; i++)
                {
                    var n = Normals[i];
                    Normals[i] = ToUnit3f(new Vector3d(
                        inv.M00 * n.X + inv.M10 * n.Y + inv.M20 * n.Z,
                        inv.M01 * n.X + inv.M11 * n.Y + inv.M21 * n.Z,
                        inv.M02 * n.X + inv.M12 * n.Y + inv.M22 * n.Z));
                }
            }
            if (FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }

        public override BoundingBox GetBoundingBox(Transform xf) => new BoundingBox(Vertices.Select(v => xf * (Point3d)v));

        // Closed loops (first point repeated at the end) along the edges used by one face only;
        // null when there is none.
        public Polyline[] GetNakedEdges()
        {
            var naked = EdgeMap(out _).Where(e => e.Value.Count == 1)
                .Select(e => e.Value[0].forward ? e.Key : (e.Key.Item2, e.Key.Item1)).ToList();
            if (naked.Count == 0) return null;
            var at = new Dictionary<int, List<int>>();
            for (int i = 0; i < naked.Count; i++)
            {
                foreach (var v in new[] { naked[i].Item1, naked[i].Item2 })
                {
                    if (!at.TryGetValue(v, out var l)) at[v] = l = new List<int>();
                    l.Add(i);
                }
            }
            var used = new bool[naked.Count];
            var loops = new List<Polyline>();
            for (int s = 0; s < naked.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var start = naked[s].Item1;
                var cur = naked[s].Item2;
                var pl = new Polyline { Vertices[start], Vertices[cur] };
                while (cur != start)
                {
                    var next = at[cur].Where(e => !used[e]).OrderBy(e => naked[e].Item1 == cur ? 0 : 1).DefaultIfEmpty(-1).First();
                    if (next < 0) break;
                    used[next] = true;
                    cur = naked[next].Item1 == cur ? naked[next].Item2 : naked[next].Item1;
                    pl.Add(Vertices[cur]);
                }
                loops.Add(pl);
            }
            return loops.ToArray();
        }

        /// <summary>
        /// A mesh with no faces gives the origin here, where RhinoCommon returns Point3d.Unset.
        /// </summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            var best = default(Point3d);
            var bestD = double.MaxValue;
            foreach (var (a, b, c) in Triangles())
            {
                var q = ClosestOnTriangle(testPoint, Vertices[a], Vertices[b], Vertices[c]);
                var d = q.DistanceToSquared(testPoint);
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        // Gives faces sharing an edge the same winding, one connected part at a time, keeping the
        // winding of most of the part; returns the number of faces reversed.
        public int UnifyNormals()
        {
            var edges = EdgeMap(out var topo);
            var flip = new bool[Faces.Count];
            var seen = new bool[Faces.Count];
            for (int s = 0; s < Faces.Count; s++)
            {
                if (seen[s]) continue;
                seen[s] = true;
                var part = new List<int> { s };
                var queue = new Queue<int>();
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    var f = queue.Dequeue();
                    var c = Corners(Faces[f]);
                    for (int k = 0; k < c.Length; k++)
                    {
                        int a = topo[c[k]], b = topo[c[(k + 1) % c.Length]];
                        if (a == b || !edges.TryGetValue((Math.Min(a, b), Math.Max(a, b)), out var l) || l.Count != 2) continue;
                        var (g, forwardG) = l[0].face == f ? l[1] : l[0];
                        if (seen[g]) continue;
                        seen[g] = true;
                        flip[g] = forwardG ^ !((a < b) ^ flip[f]);
                        queue.Enqueue(g);
                        part.Add(g);
                    }
                }
                // The winding most faces of the part already have is kept.
                if (part.Count(x => flip[x]) * 2 > part.Count)
                    foreach (var x in part) flip[x] = !flip[x];
            }
            for (int i = 0; i < Faces.Count; i++)
                if (flip[i]) Faces[i] = Reversed(Faces[i]);
            if (FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return flip.Count(x => x);
        }

        public bool Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals)
                for (int i = 0; i < Normals.Count; i++) Normals[i] = new Vector3f(-Normals[i].X, -Normals[i].Y, -Normals[i].Z);
            if (faceNormals)
                for (int i = 0; i < FaceNormals.Count; i++) FaceNormals[i] = new Vector3f(-FaceNormals[i].X, -FaceNormals[i].Y, -FaceNormals[i].Z);
            if (faceOrientation)
                for (int i = 0; i < Faces.Count; i++) Faces[i] = Reversed(Faces[i]);
            return true;
        }

        // Coincident vertices are shared by faces whose normals differ by less than the angle and
        // split between faces whose normals differ more; unused vertices go.
        public bool Weld(double angleToleranceRadians)
        {
            var cos = Math.Cos(angleToleranceRadians);
            var clusters = new Dictionary<Point3f, List<(Vector3d n, int v)>>();
            var verts = new List<Point3f>();
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                var n = FaceNormal(Faces[fi], true);
                var c = Corners(Faces[fi]);
                for (int k = 0; k < c.Length; k++)
                {
                    var pos = Vertices[c[k]];
                    if (!clusters.TryGetValue(pos, out var list)) clusters[pos] = list = new List<(Vector3d, int)>();
                    var hit = list.FindIndex(x => x.n * n >= cos);
                    if (hit < 0)
                    {
                        list.Add((n, verts.Count));
                        verts.Add(pos);
                        hit = list.Count - 1;
                    }
                    c[k] = list[hit].v;
                }
                Faces[fi] = c.Length == 3 ? new MeshFace(c[0], c[1], c[2]) : new MeshFace(c[0], c[1], c[2], c[3]);
            }
            var hadNormals = Normals.Count > 0;
            Vertices.Clear();
            Vertices.AddRange(verts);
            Normals.Clear();
            if (hadNormals) Normals.ComputeNormals();
            return true;
        }

        // No ngons are kept here, so nothing is merged: reports whether any two faces sharing an
        // edge are coplanar within the angle, which is when ngons would be made.
        public bool MergeAllCoplanarFaces(double angleToleranceRadians)
        {
            var cos = Math.Cos(angleToleranceRadians);
            var normals = Faces.Select(f => FaceNormal(f, true)).ToList();
            return EdgeMap(out _).Values.Any(l => l.Count == 2 && normals[l[0].face] * normals[l[1].face] >= cos);
        }

        /// <summary>
        /// No texture coordinates are computed and lazy is ignored: the mapping and transform are
        /// only stored, where RhinoCommon fills the mesh's texture coordinates from them.
        /// </summary>
        public bool SetTextureCoordinates(Rhino.Render.TextureMapping tm, Transform xf, bool lazy)
        {
            TextureMapping = tm;
            TextureMappingTransform = xf;
            return true;
        }

        #region helpers
        internal static int[] Corners(MeshFace f) => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };

        static MeshFace Reversed(MeshFace f) => f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);

        internal static Point3f ToPoint3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);

        internal static Vector3f ToUnit3f(Vector3d v)
        {
            v.Unitize();
            return new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        }

        internal Vector3d FaceNormal(MeshFace f, bool unit)
        {
            Point3d a = Vertices[f.A], b = Vertices[f.B], c = Vertices[f.C], d = Vertices[f.D];
            var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            if (unit) n.Unitize();
            return n;
        }

        internal IEnumerable<(int, int, int)> Triangles()
        {
            foreach (var f in Faces)
            {
                yield return (f.A, f.B, f.C);
                if (f.IsQuad) yield return (f.A, f.C, f.D);
            }
        }

        // Keeps the listed vertices (and their normals); map gives each old vertex its new index.
        internal void Reindex(List<int> keep, int[] map)
        {
            var verts = keep.Select(i => Vertices[i]).ToList();
            var normals = Normals.Count == Vertices.Count ? keep.Select(i => Normals[i]).ToList() : new List<Vector3f>();
            Vertices.Clear();
            Vertices.AddRange(verts);
            Normals.Clear();
            Normals.AddRange(normals);
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                Faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
        }

        // Edges keyed by their end vertices, coincident vertices counting as one (topo gives each
        // vertex the first vertex at its location); each entry lists the faces using the edge and
        // whether they run it from the lower to the higher index.
        internal Dictionary<(int, int), List<(int face, bool forward)>> EdgeMap(out int[] topo)
        {
            topo = new int[Vertices.Count];
            var byPos = new Dictionary<Point3f, int>();
            for (int i = 0; i < Vertices.Count; i++)
            {
                if (!byPos.TryGetValue(Vertices[i], out var t)) byPos[Vertices[i]] = t = i;
                topo[i] = t;
            }
            var edges = new Dictionary<(int, int), List<(int, bool)>>();
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                var c = Corners(Faces[fi]);
                for (int k = 0; k < c.Length; k++)
                {
                    int a = topo[c[k]], b = topo[c[(k + 1) % c.Length]];
                    if (a == b) continue;
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edges.TryGetValue(key, out var l)) edges[key] = l = new List<(int, bool)>();
                    l.Add((fi, a < b));
                }
            }
            return edges;
        }

        // Parameters t where the line p + t * d crosses a face (Moller-Trumbore, line not ray).
        internal List<double> LineHits(Point3d p, Vector3d d)
        {
            var hits = new List<double>();
            const double eps = 1e-9;
            var vs = Vertices.Select(x => (Point3d)x).ToArray();
            foreach (var (ia, ib, ic) in Triangles())
            {
                Point3d a = vs[ia], b = vs[ib], c = vs[ic];
                Vector3d e1 = b - a, e2 = c - a;
                var h = Vector3d.CrossProduct(d, e2);
                var det = e1 * h;
                if (Math.Abs(det) < 1e-15) continue;
                var s = p - a;
                var u = (s * h) / det;
                if (u < -eps || u > 1 + eps) continue;
                var q = Vector3d.CrossProduct(s, e1);
                var v = (d * q) / det;
                if (v < -eps || u + v > 1 + eps) continue;
                hits.Add((e2 * q) / det);
            }
            return hits;
        }

        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            var va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            var sum = va + vb + vc;
            if (sum == 0) return a;
            return a + ab * (vb / sum) + ac * (vc / sum);
        }
        #endregion
    }
}
