/*
 * Builds an axis-aligned 3D box from points, 2D outlines and other boxes, optionally passing each
 * point through a transform first. A new box starts inverted, with Min at the largest double and
 * Max at the smallest. The first added point therefore sets both corners, and IsValid stays false
 * until something is added. Every Add variant funnels into AddFullTransform except
 * Add2DNoTransform, which changes only X and Y.
 */
using System;
using System.Collections.Generic;

namespace FormaTypes
{
    [Serializable]
    public class BoundingBox3D
    {
        /// <summary>
        /// Min and Max are mutable struct fields, so Min.X = ... changes the box in place.
        /// </summary>
        public Point3D Min;
        public Point3D Max;

        private void AddFullTransform (Point3D point, Func<Point3D, Point3D> transform)
        {
            // A null transform means the point is used as given.
            Point3D transformedPoint = transform?.Invoke(point) ?? point;
            Min.X = Math.Min (Min.X, transformedPoint.X);
            Min.Y = Math.Min (Min.Y, transformedPoint.Y);
            Min.Z = Math.Min (Min.Z, transformedPoint.Z);
            Max.X = Math.Max (Max.X, transformedPoint.X);
            Max.Y = Math.Max (Max.Y, transformedPoint.Y);
            Max.Z = Math.Max (Max.Z, transformedPoint.Z);
        }

        public void Add (IEnumerable<Point3D> points, Func<Point3D, Point3D> transform, double maxOffset = 0.0)
        {
            foreach (Point3D point in points)
            {
                AddFullTransform(point, transform);
                // Each point also adds a copy raised by maxOffset before transforming. With offset
                // 3, the point (1,2,0) also stretches the box to z=3. The default of 0 adds the
                // same point twice.
                AddFullTransform(new Point3D(point.X, point.Y, point.Z + maxOffset), transform);
            }
        }

        public void Add (BoundingBox3D bboxToAdd, Func<Point3D, Point3D> transform)
        {
            // Null or still-inverted boxes are skipped, so their sentinel extremes never enter
            // this box.
            if (bboxToAdd?.IsValid() != true)
                return;
            // All eight corners are added because a rotating transform can push any corner
            // outward.
            Add(new List<Point3D>
            {
                new Point3D(bboxToAdd.Min.X, bboxToAdd.Min.Y, bboxToAdd.Min.Z),
                new Point3D(bboxToAdd.Min.X, bboxToAdd.Min.Y, bboxToAdd.Max.Z),
                new Point3D(bboxToAdd.Min.X, bboxToAdd.Max.Y, bboxToAdd.Min.Z),
                new Point3D(bboxToAdd.Min.X, bboxToAdd.Max.Y, bboxToAdd.Max.Z),

                new Point3D(bboxToAdd.Max.X, bboxToAdd.Min.Y, bboxToAdd.Min.Z),
                new Point3D(bboxToAdd.Max.X, bboxToAdd.Min.Y, bboxToAdd.Max.Z),
                new Point3D(bboxToAdd.Max.X, bboxToAdd.Max.Y, bboxToAdd.Min.Z),
                new Point3D(bboxToAdd.Max.X, bboxToAdd.Max.Y, bboxToAdd.Max.Z)
            }, transform);
        }

        public void Add (IEnumerable<BoundingBox3D> boxes, Func<Point3D, Point3D> transform)
        {
            foreach (BoundingBox3D box in boxes)
                Add(box, transform);
        }

        public void Add2D (IEnumerable<Point3D> points, double z, Func<Point3D, Point3D> transform)
        {
            foreach (Point3D point in points)
                AddFullTransform(new Point3D(point.X, point.Y, z), transform);
        }

        /// <summary>
        /// Z is never touched, so a box built only this way stays invalid, with Z still inverted.
        /// </summary>
        public void Add2DNoTransform (IEnumerable<Point2D> points)
        {
            foreach (Point2D point in points)
            {
                Min.X = Math.Min (Min.X, point.X);
                Min.Y = Math.Min (Min.Y, point.Y);
                Max.X = Math.Max (Max.X, point.X);
                Max.Y = Math.Max (Max.Y, point.Y);
            }
        }

        public BoundingBox3D ()
        {
            Min = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
            Max = new Point3D(double.MinValue, double.MinValue, double.MinValue);
        }

        public void EnlargeByFactor (double factor)
        {
            // The factor is the total growth per axis as a fraction of size, split between both
            // sides. A size of 10 with factor 0.2 grows by 1 on each side, giving 12.
            double deltaX = (Max.X - Min.X) * factor * 0.5;
            double deltaY = (Max.Y - Min.Y) * factor * 0.5;
            double deltaZ = (Max.Z - Min.Z) * factor * 0.5;
            Min.X -= deltaX;
            Min.Y -= deltaY;
            Min.Z -= deltaZ;
            Max.X += deltaX;
            Max.Y += deltaY;
            Max.Z += deltaZ;
        }

        public void Scale (double factor)
        {
            // Scales about the origin, not the centre: [1,3] times 2 becomes [2,6]. A negative
            // factor leaves Min above Max, which makes the box invalid.
            Min.X *= factor;
            Min.Y *= factor;
            Min.Z *= factor;
            Max.X *= factor;
            Max.Y *= factor;
            Max.Z *= factor;
        }

        public Point3D Mid () => new Point3D((Max.X + Min.X) * 0.5, (Max.Y + Min.Y) * 0.5, (Max.Z + Min.Z) * 0.5);

        public Point3D Size () => new Point3D(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);

        /// <summary>
        /// Equal corners count as valid, so a single added point forms a valid zero-size box.
        /// </summary>
        public bool IsValid() => Max.X >= Min.X && Max.Y >= Min.Y && Max.Z >= Min.Z;

        public override string ToString () => $"[{Min}, {Max}]";
    }
}
