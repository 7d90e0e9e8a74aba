// Stand-in for the CAD host's RhinoCommon geometry (intersections).
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        // Each point's line along the direction (both ways) is intersected with the meshes; hits of
        // one point closer than the tolerance are kept once, missed points give nothing.
        public static Point3d[] ProjectPointsToMeshes(IEnumerable<Mesh> meshes, IEnumerable<Point3d> points, Vector3d direction, double tolerance)
        {
            var result = new List<Point3d>();
            var meshList = meshes.Where(m => m != null).ToList();
            foreach (var p in points)
            {
                var hits = new List<double>();
                foreach (var m in meshList)
                    hits.AddRange(m.LineHits(p, direction));
                var kept = new List<Point3d>();
                foreach (var t in hits.OrderBy(t => t))
                {
                    var hit = p + direction * t;
                    if (kept.All(k => k.DistanceTo(hit) >= tolerance))
                        kept.Add(hit);
                }
                result.AddRange(kept);
            }
            return result.ToArray();
        }
    }
}
