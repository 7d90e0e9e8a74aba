// Stand-in for the CAD host's RhinoCommon geometry (polygon helpers: normal, ear clipping).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal static class Triangulation
    {
        // Newell's normal: its length is twice the area, its direction follows the winding.
        internal static Vector3d Normal(IList<Point3d> pts)
        {
            var n = new Vector3d();
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                n.X += (a.Y - b.Y) * (a.Z + b.Z);
                n.Y += (a.Z - b.Z) * (a.X + b.X);
                n.Z += (a.X - b.X) * (a.Y + b.Y);
            }
            return n;
        }

        internal static double DistanceToSegment(Point3d p, Point3d a, Point3d b)
        {
            var ab = b - a;
            var l = ab.SquareLength;
            var t = l == 0 ? 0 : Math.Max(0, Math.Min(1, ((p - a) * ab) / l));
            return p.DistanceTo(a + ab * t);
        }

        // Triangles (index triples into pts) covering the outer ring minus the holes. The rings are
        // flattened onto the plane of the outer ring's normal (turned to +Z when upward); holes are
        // bridged to the outer ring, then ears are clipped. Triangles wind around that normal.
        internal static List<int[]> Triangulate(IList<Point3d> pts, List<int> outer, List<List<int>> holes, bool upward)
        {
            var n = Normal(outer.Select(i => pts[i]).ToList());
            if (outer.Count < 3 || !n.Unitize()) return null;
            if (upward && n.Z < 0) n.Reverse();
            var u = Vector3d.CrossProduct(Math.Abs(n.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis, n);
            u.Unitize();
            var v = Vector3d.CrossProduct(n, u);
            var o = pts[outer[0]];
            var p2 = pts.Select(p => (x: (p - o) * u, y: (p - o) * v)).ToArray();

            double Orient(int a, int b, int c) =>
                (p2[b].x - p2[a].x) * (p2[c].y - p2[a].y) - (p2[b].y - p2[a].y) * (p2[c].x - p2[a].x);
            double Area(List<int> r) => Enumerable.Range(0, r.Count).Sum(i => Orient(r[0], r[i], r[(i + 1) % r.Count]));
            List<int> Wound(List<int> r, bool ccw) => (Area(r) > 0) == ccw ? new List<int>(r) : Enumerable.Reverse(r).ToList();
            IEnumerable<(int, int)> Edges(List<int> r) => r.Select((x, i) => (x, r[(i + 1) % r.Count]));
            double Dist2(int a, int b) => Math.Pow(p2[a].x - p2[b].x, 2) + Math.Pow(p2[a].y - p2[b].y, 2);
            bool Cross(int a, int b, int c, int d) => Orient(a, b, c) * Orient(a, b, d) < 0 && Orient(c, d, a) * Orient(c, d, b) < 0;

            var poly = Wound(outer, true);
            var rest = holes.Where(h => h.Count >= 3).Select(h => Wound(h, false)).OrderByDescending(h => h.Max(i => p2[i].x)).ToList();
            while (rest.Count > 0)
            {
                var hole = rest[0];
                var mi = hole.IndexOf(hole.OrderByDescending(i => p2[i].x).First());
                var m = hole[mi];
                var walls = Edges(poly).Concat(rest.SelectMany(Edges)).ToList();
                int best = -1;
                var bestD = double.MaxValue;
                for (int j = 0; j < poly.Count; j++)
                {
                    var d = Dist2(m, poly[j]);
                    if (d >= bestD || walls.Any(e => Cross(m, poly[j], e.Item1, e.Item2))) continue;
                    best = j;
                    bestD = d;
                }
                if (best < 0) return null;
                var bridged = poly.Take(best + 1).ToList();
                for (int k = 0; k <= hole.Count; k++) bridged.Add(hole[(mi + k) % hole.Count]);
                bridged.Add(poly[best]);
                bridged.AddRange(poly.Skip(best + 1));
                poly = bridged;
                rest.RemoveAt(0);
            }

            bool Same(int a, int b) => a == b || (p2[a].x == p2[b].x && p2[a].y == p2[b].y);
            bool Inside(int p, int a, int b, int c) => Orient(a, b, p) >= 0 && Orient(b, c, p) >= 0 && Orient(c, a, p) >= 0;
            double Quality3(int a, int b, int c) => Orient(a, b, c) / (Dist2(a, b) + Dist2(b, c) + Dist2(c, a));
            var tris = new List<int[]>();
            while (poly.Count > 3)
            {
                int cnt = poly.Count;
                int Prev(int i) => poly[(i + cnt - 1) % cnt];
                int Next(int i) => poly[(i + 1) % cnt];
                double Quality(int i) => Quality3(Prev(i), poly[i], Next(i));
                // Of the clean ears the best shaped one (area over squared edge lengths) is clipped,
                // which keeps runs of collinear points from ending as slivers.
                var ear = Enumerable.Range(0, cnt).Where(i => Orient(Prev(i), poly[i], Next(i)) > 0)
                    .Where(i => !poly.Any(r => !Same(r, Prev(i)) && !Same(r, poly[i]) && !Same(r, Next(i)) && Inside(r, Prev(i), poly[i], Next(i))))
                    .OrderByDescending(Quality).DefaultIfEmpty(-1).First();
                // No clean ear (degenerate input): clip the most convex corner to keep going.
                if (ear < 0) ear = Enumerable.Range(0, cnt).OrderByDescending(i => Orient(Prev(i), poly[i], Next(i))).First();
                // Corners of collinear points (flat in the plane) are cut off without a triangle.
                if (Quality(ear) > 1e-9) tris.Add(new[] { Prev(ear), poly[ear], Next(ear) });
                poly.RemoveAt(ear);
            }
            if (Quality3(poly[0], poly[1], poly[2]) > 1e-9) tris.Add(poly.ToArray());
            return tris;
        }
    }
}
