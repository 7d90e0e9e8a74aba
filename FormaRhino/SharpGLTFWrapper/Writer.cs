using System;
using System.Collections.Generic;
using System.IO;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace SharpGLTFWrapper
{
    /// <summary>
    /// Collects Z-up meshes and writes them as Y-up GLB files, one node per write.
    /// </summary>
    public class Writer
    {
        private readonly List<float> positions = new List<float>();
        private readonly List<uint> indices = new List<uint>();

        /// <summary>
        /// Adds a mesh given as flat x,y,z vertex coordinates (Z-up) and triangle vertex indices.
        /// </summary>
        public void AddFace(IReadOnlyList<double> verts, IReadOnlyList<uint> faces)
        {
            uint offset = (uint)positions.Count / 3;
            // Z-up (x,y,z) becomes glTF's Y-up (x,z,-y).
            for (int i = 0; i + 2 < verts.Count; i += 3)
                positions.AddRange(new[] { (float)verts[i], (float)verts[i + 2], (float)-verts[i + 1] });
            foreach (var f in faces)
                indices.Add(f + offset);
        }

        /// <summary>
        /// Writes everything added since the last write into a temporary GLB file as one mesh
        /// node, and returns the file's path and the node's name.
        /// </summary>
        public (string File, string Key) WriteGLB()
        {
            try
            {
                var key = Guid.NewGuid().ToString();
                var model = ModelRoot.CreateModel();
                var mesh = model.CreateMesh(key);
                var prim = mesh.CreatePrimitive();
                prim.SetVertexAccessor("POSITION", CreateAccessor(model, positions.ToArray(), BufferMode.ARRAY_BUFFER,
                    (a, bv) => a.SetVertexData(bv, 0, positions.Count / 3, new AttributeFormat(DimensionType.VEC3))));
                prim.SetIndexAccessor(CreateAccessor(model, indices.ToArray(), BufferMode.ELEMENT_ARRAY_BUFFER,
                    (a, bv) => a.SetIndexData(bv, 0, indices.Count, IndexEncodingType.UNSIGNED_INT)));
                model.UseScene(0).CreateNode(key).Mesh = mesh;
                var file = Path.Combine(Path.GetTempPath(), key + ".glb");
                model.SaveGLB(file);
                return (file, key);
            }
            finally
            {
                // A failed write drops its data too, so it does not spoil the next write.
                positions.Clear();
                indices.Clear();
            }
        }

        // Both float positions and uint indices take four bytes each.
        private static Accessor CreateAccessor(ModelRoot model, Array data, BufferMode mode, Action<Accessor, BufferView> set)
        {
            var bytes = new byte[data.Length * 4];
            System.Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            var accessor = model.CreateAccessor();
            set(accessor, model.UseBufferView(bytes, 0, null, 0, mode));
            return accessor;
        }
    }
}
