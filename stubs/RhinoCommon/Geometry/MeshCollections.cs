// Stand-in for the CAD host's RhinoCommon geometry (mesh vertex, face and normal lists).
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : List<Point3f>
    {
        readonly Mesh mesh;

        internal MeshVertexList(Mesh owner) { mesh = owner; }

        public int Add(double x, double y, double z)
        {
            Add(new Point3f((float)x, (float)y, (float)z));
            return Count - 1;
        }

        public void AddVertices(IEnumerable<Point3d> vertices)
        {
            foreach (var v in vertices) Add(v.X, v.Y, v.Z);
        }

        // Merges vertices at the same location (and with the same normal unless ignored).
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // ignoreAdditional is never read in this stub, so vertices are merged on position and
            // normals alone; in RhinoCommon it decides whether texture, color and curvature data
            // must also match before vertices are merged.
            var withNormals = !ignoreNormals && mesh.Normals.Count == Count;
            var first = new Dictionary<(float, float, float, float, float, float), int>();
            var keep = new List<int>();
            var map = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                var n = withNormals ? mesh.Normals[i] : default;
                var key = (this[i].X, this[i].Y, this[i].Z, n.X, n.Y, n.Z);
                if (!first.TryGetValue(key, out var k))
                {
                    first[key] = k = keep.Count;
                    keep.Add(i);
                }
                map[i] = k;
            }
            if (keep.Count == Count) return false;
            mesh.Reindex(keep, map);
            return true;
        }

        public int CullUnused()
        {
            var used = new bool[Count];
            foreach (var f in mesh.Faces)
                used[f.A] = used[f.B] = used[f.C] = used[f.D] = true;
            var keep = new List<int>();
            var map = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                map[i] = keep.Count;
                if (used[i]) keep.Add(i);
            }
            var culled = Count - keep.Count;
            if (culled > 0) mesh.Reindex(keep, map);
            return culled;
        }
    }

    public class MeshFaceList : List<MeshFace>
    {
        internal MeshFaceList() { }

        public int AddFace(MeshFace face)
        {
            Add(face);
            return Count - 1;
        }

        public void AddFaces(IEnumerable<MeshFace> faces) => AddRange(faces);
    }

    public class MeshVertexNormalList : List<Vector3f>
    {
        readonly Mesh mesh;

        internal MeshVertexNormalList(Mesh owner) { mesh = owner; }

        // Each vertex gets the unit sum of the area-weighted normals of the faces using it.
        public bool ComputeNormals()
        {
            var sums = new Vector3d[mesh.Vertices.Count];
            foreach (var f in mesh.Faces)
            {
                var n = mesh.FaceNormal(f, false);
                foreach (var c in Mesh.Corners(f)) sums[c] += n;
            }
            Clear();
            AddRange(sums.Select(Mesh.ToUnit3f));
            return true;
        }
    }

    public class MeshFaceNormalList : List<Vector3f>
    {
        readonly Mesh mesh;

        internal MeshFaceNormalList(Mesh owner) { mesh = owner; }

        public bool ComputeFaceNormals()
        {
            Clear();
            AddRange(mesh.Faces.Select(f => Mesh.ToUnit3f(mesh.FaceNormal(f, true))));
            return true;
        }
    }
}
