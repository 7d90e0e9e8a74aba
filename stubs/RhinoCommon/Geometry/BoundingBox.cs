// Stand-in for the CAD host's RhinoCommon geometry (bounding box, interval, plane).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points)
                Union(p);
        }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;

        public void Union(Point3d p)
        {
            if (!IsValid)
            {
                Min = Max = p;
                return;
            }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min);
            Union(other.Max);
        }

        /// <summary>
        /// Corner i takes Max on X, Y or Z where bit 0, 1 or 2 of i is set, so corners 2 and 3, and
        /// 6 and 7, come swapped against RhinoCommon, which runs around the bottom face and then
        /// the top.
        /// </summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            var c = new Point3d[8];
            for (int i = 0; i < 8; i++)
                c[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
            return c;
        }

        public bool Transform(Transform xf)
        {
            if (!IsValid) return false;
            this = new BoundingBox(xf.TransformList(GetCorners()));
            return true;
        }

        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Interval
    {
        public double T0, T1;

        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double Length => T1 - T0;
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            XAxis = xAxis; XAxis.Unitize();
            YAxis = yAxis; YAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, YAxis); ZAxis.Unitize();
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    }
}
