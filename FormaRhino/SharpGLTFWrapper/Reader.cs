using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FormaTypes;
using SharpGLTF.Schema2;

namespace SharpGLTFWrapper
{
    /// <summary>
    /// Parses Y-up GLB blobs once, keeps them by blob id, and hands out their meshes Z-up.
    /// </summary>
    public class Reader
    {
        private readonly ConcurrentDictionary<string, (ModelRoot Model, string Error)> cache = new ConcurrentDictionary<string, (ModelRoot, string)>();

        /// <summary>
        /// Parses a GLB and keeps it under its blob id; safe to call from several threads. A parse
        /// failure is kept as the blob's error.
        /// </summary>
        public void ParseAndCacheGLB(string blobId, byte[] bytes)
        {
            try
            {
                cache[blobId] = (ModelRoot.ParseGLB(new ArraySegment<byte>(bytes)), null);
            }
            catch (Exception e)
            {
                cache[blobId] = (null, e.Message);
            }
        }

        /// <summary>
        /// Returns one triangle list per mesh node whose name equals the key (or starts with it when
        /// inclusive; every mesh node for a null key), each triangle as three Z-up points. Null when
        /// the blob is not parsed or no node matches.
        /// </summary>
        public List<List<List<Point3D>>> GetMeshesForNode(string blobId, string key, bool inclusive)
        {
            var model = GetModel(blobId);
            if (model == null) return null;
            var meshes = new List<List<List<Point3D>>>();
            foreach (var node in model.LogicalNodes.Where(n => n.Mesh != null))
            {
                var name = node.Name ?? node.Mesh.Name;
                if (key != null && !(inclusive ? name?.StartsWith(key) == true : name == key)) continue;
                var m = node.WorldMatrix;
                var triangles = new List<List<Point3D>>();
                foreach (var prim in node.Mesh.Primitives)
                {
                    var pos = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
                    if (pos == null) continue;
                    foreach (var (a, b, c) in prim.GetTriangleIndices())
                        triangles.Add(new List<Point3D> { ToZUp(Vector3.Transform(pos[a], m)), ToZUp(Vector3.Transform(pos[b], m)), ToZUp(Vector3.Transform(pos[c], m)) });
                }
                meshes.Add(triangles);
            }
            return meshes.Count == 0 ? null : meshes;
        }

        /// <summary>
        /// Joins every mesh node of a parsed GLB into one vertex list (node transforms applied, and
        /// turned Z-up when zUp is set), with its normals where the GLB has them and its triangle
        /// indices. Error is set, and the lists null, when the blob is missing or holds no triangles.
        /// </summary>
        public (List<Point3D> Vertices, List<Point3D> Normals, List<uint> Triangles, string Error) ParseGLBToMesh(string blobId, bool zUp)
        {
            if (blobId == null || !cache.TryGetValue(blobId, out var entry))
                return (null, null, null, "The mesh data was not found.");
            if (entry.Model == null)
                return (null, null, null, entry.Error);
            var vertices = new List<Point3D>();
            var normals = new List<Point3D>();
            var triangles = new List<uint>();
            foreach (var node in entry.Model.LogicalNodes.Where(n => n.Mesh != null))
            {
                var m = node.WorldMatrix;
                foreach (var prim in node.Mesh.Primitives)
                {
                    var pos = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
                    if (pos == null) continue;
                    uint offset = (uint)vertices.Count;
                    vertices.AddRange(pos.Select(p => Convert(Vector3.Transform(p, m), zUp)));
                    var nrm = prim.GetVertexAccessor("NORMAL")?.AsVector3Array();
                    if (nrm != null)
                        normals.AddRange(nrm.Select(n => Convert(Vector3.Normalize(Vector3.TransformNormal(n, m)), zUp)));
                    foreach (var (a, b, c) in prim.GetTriangleIndices())
                        triangles.AddRange(new[] { offset + (uint)a, offset + (uint)b, offset + (uint)c });
                }
            }
            if (triangles.Count == 0)
                return (null, null, null, "The mesh holds no triangles.");
            return (vertices, normals, triangles, null);
        }

        private ModelRoot GetModel(string blobId) =>
            blobId != null && cache.TryGetValue(blobId, out var entry) ? entry.Model : null;

        // glTF is Y-up: (x,y,z) becomes Z-up (x,-z,y).
        private static Point3D ToZUp(Vector3 v) => new Point3D(v.X, -v.Z, v.Y);

        private static Point3D Convert(Vector3 v, bool zUp) => zUp ? ToZUp(v) : new Point3D(v.X, v.Y, v.Z);
    }
}
