// Stand-in for the CAD host's RhinoCommon geometry (polylines and the curves built on them).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= 1e-12;

        public double Length
        {
            get
            {
                double l = 0;
                for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]);
                return l;
            }
        }

        public void Transform(Transform xf)
        {
            for (int i = 0; i < Count; i++) this[i] = xf * this[i];
        }

        // Removes vertices that lie within tolerance of the segment joining their neighbours
        // (including duplicate points); the ends stay.
        public int ReduceSegments(double tolerance)
        {
            int removed = 0;
            for (int i = 1; i < Count - 1;)
            {
                if (Triangulation.DistanceToSegment(this[i], this[i - 1], this[i + 1]) <= tolerance)
                {
                    RemoveAt(i);
                    removed++;
                }
                else
                    i++;
            }
            return removed;
        }

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);

        // Ear clipping; the faces index the polyline's points and keep its winding.
        public MeshFace[] TriangulateClosedPolyline()
        {
            if (!IsClosed) return null;
            var tris = Triangulation.Triangulate(this, Enumerable.Range(0, Count - 1).ToList(), new List<List<int>>(), false);
            return tris?.Select(t => new MeshFace(t[0], t[1], t[2])).ToArray();
        }
    }

    public abstract class Curve : GeometryBase
    {
        // Curves here are polylines (a line is a two-point one).
        internal Polyline Points;

        public override bool Transform(Transform xf)
        {
            Points.Transform(xf);
            return true;
        }

        public override BoundingBox GetBoundingBox(Transform xf) => new BoundingBox(xf.TransformList(Points));
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }

        public Polyline ToPolyline() => new Polyline(Points);
        public override GeometryBase Duplicate() => new PolylineCurve(Points);
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) { Points = new Polyline { from, to }; }

        public override GeometryBase Duplicate() => new LineCurve(Points[0], Points[1]);
    }
}
