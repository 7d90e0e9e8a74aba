// Stand-in for the CAD host's RhinoCommon geometry (breps, surfaces, extrusions and SubDs held as
// planar or ruled mesh patches).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum LoftType
    {
        Normal,
        Straight,
    }

    public class Brep : GeometryBase
    {
        // One mesh per face.
        internal readonly List<Mesh> Patches = new List<Mesh>();

        // Every loft is ruled (straight) between consecutive curves; the optional start and end
        // points are not used. A curve of zero length makes the loft fail (empty result).
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var rows = curves.Select(c => c.Points).ToList();
            if (rows.Count < 2 || rows.Any(r => r.Count < 2 || r.Length <= 1e-12)) return new Brep[0];
            if (closed) rows.Add(rows[0]);
            // Every curve is sampled at the union of the normalized arc-length positions of all
            // curves' points, so curves with different point counts line up.
            var ts = rows.SelectMany(ArcParams).Select(t => Math.Round(t, 12)).Distinct().OrderBy(t => t).ToList();
            var mesh = new Mesh();
            foreach (var r in rows)
                mesh.Vertices.AddVertices(ts.Select(t => PointAtArc(r, t)));
            int n = ts.Count;
            for (int i = 0; i + 1 < rows.Count; i++)
                for (int j = 0; j + 1 < n; j++)
                    mesh.Faces.AddFace(new MeshFace(i * n + j, i * n + j + 1, (i + 1) * n + j + 1, (i + 1) * n + j));
            var brep = new Brep();
            brep.Patches.Add(mesh);
            return new[] { brep };
        }

        /// <summary>
        /// An invalid box gives null corners here, so this throws a NullReferenceException, where
        /// RhinoCommon returns null.
        /// </summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            var c = box.GetCorners();
            var brep = new Brep();
            // Corner i has bit 0 for X, bit 1 for Y, bit 2 for Z; each face is listed outward.
            foreach (var q in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
            {
                var m = new Mesh();
                m.Vertices.AddVertices(q.Select(i => c[i]));
                m.Faces.AddFace(new MeshFace(0, 1, 2, 3));
                brep.Patches.Add(m);
            }
            return brep;
        }

        public override GeometryBase Duplicate()
        {
            var b = new Brep();
            b.Patches.AddRange(Patches.Select(p => (Mesh)p.Duplicate()));
            return b;
        }

        public override bool Transform(Transform xf)
        {
            foreach (var p in Patches) p.Transform(xf);
            return true;
        }

        public override BoundingBox GetBoundingBox(Transform xf)
        {
            var box = BoundingBox.Empty;
            foreach (var p in Patches) box.Union(p.GetBoundingBox(xf));
            return box;
        }

        static IEnumerable<double> ArcParams(Polyline pl)
        {
            var total = pl.Length;
            double l = 0;
            yield return 0;
            for (int i = 1; i < pl.Count; i++)
            {
                l += pl[i - 1].DistanceTo(pl[i]);
                yield return l / total;
            }
        }

        static Point3d PointAtArc(Polyline pl, double t)
        {
            var target = t * pl.Length;
            for (int i = 1; i < pl.Count; i++)
            {
                var seg = pl[i - 1].DistanceTo(pl[i]);
                if (target <= seg && seg > 0)
                    return pl[i - 1] + (pl[i] - pl[i - 1]) * (target / seg);
                target -= seg;
            }
            return pl[pl.Count - 1];
        }
    }

    public abstract class Surface : GeometryBase
    {
        internal abstract Mesh ToMesh();
    }

    public class PlaneSurface : Surface
    {
        readonly Point3d[] corners;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            corners = new[]
            {
                plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0),
                plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1),
            };
        }

        PlaneSurface(Point3d[] c) { corners = c; }

        internal override Mesh ToMesh()
        {
            var m = new Mesh();
            m.Vertices.AddVertices(corners);
            m.Faces.AddFace(new MeshFace(0, 1, 2, 3));
            return m;
        }

        public override GeometryBase Duplicate() => new PlaneSurface((Point3d[])corners.Clone());

        public override bool Transform(Transform xf)
        {
            for (int i = 0; i < 4; i++) corners[i] = xf * corners[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(Transform xf) => new BoundingBox(xf.TransformList(corners));
    }

    public class Extrusion : Surface
    {
        // The profile and its copy moved along the extrusion path.
        readonly Polyline bottom, top;
        readonly bool capped;

        Extrusion(Polyline bottom, Polyline top, bool capped)
        {
            this.bottom = bottom;
            this.top = top;
            this.capped = capped;
        }

        // The profile is moved by the height along the normal of its plane (taken upward when the
        // plane is not vertical).
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            var profile = new Polyline(planarCurve.Points);
            var n = Triangulation.Normal(profile);
            if (!n.Unitize()) return null;
            if (n.Z < 0) n.Reverse();
            var top = new Polyline(profile.Select(p => p + n * height));
            return new Extrusion(profile, top, cap && profile.IsClosed);
        }

        public Brep ToBrep()
        {
            var brep = Brep.CreateFromLoft(new Curve[] { new PolylineCurve(bottom), new PolylineCurve(top) }, default, default, LoftType.Straight, false).FirstOrDefault();
            if (brep == null || !capped) return brep;
            foreach (var (ring, down) in new[] { (bottom, true), (top, false) })
            {
                var cap = Mesh.CreatePatch(ring, 0, null, null, null, null, false, 0);
                if (cap == null) continue;
                if (down) cap.Flip(false, false, true);
                brep.Patches.Add(cap);
            }
            return brep;
        }

        internal override Mesh ToMesh()
        {
            var m = new Mesh();
            m.Append(Mesh.CreateFromBrep(ToBrep(), MeshingParameters.DefaultAnalysisMesh) ?? new Mesh[0]);
            return m;
        }

        public override GeometryBase Duplicate() => new Extrusion(new Polyline(bottom), new Polyline(top), capped);

        public override bool Transform(Transform xf)
        {
            bottom.Transform(xf);
            top.Transform(xf);
            return true;
        }

        public override BoundingBox GetBoundingBox(Transform xf) => new BoundingBox(xf.TransformList(bottom.Concat(top)));
    }

    public class SubD : GeometryBase
    {
        internal Mesh ControlNet;

        public static SubD CreateFromMesh(Mesh mesh) => new SubD { ControlNet = (Mesh)mesh.Duplicate() };

        public override GeometryBase Duplicate() => CreateFromMesh(ControlNet);
        public override bool Transform(Transform xf) => ControlNet.Transform(xf);
        public override BoundingBox GetBoundingBox(Transform xf) => ControlNet.GetBoundingBox(xf);
    }
}
