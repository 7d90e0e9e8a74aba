// Stand-in for the CAD host's RhinoCommon geometry (4x4 transformation matrix).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Transform
    {
        public double M00, M01, M02, M03;
        public double M10, M11, M12, M13;
        public double M20, M21, M22, M23;
        public double M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d v)
        {
            var t = Identity;
            t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z;
            return t;
        }

        public static Transform Scale(Point3d anchor, double factor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = factor;
            t.M03 = anchor.X * (1 - factor); t.M13 = anchor.Y * (1 - factor); t.M23 = anchor.Z * (1 - factor);
            return t;
        }

        public double this[int row, int col]
        {
            get
            {
                switch (row * 4 + col)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (row * 4 + col)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        // Gauss-Jordan elimination with partial pivoting.
        public bool TryGetInverse(out Transform inverse)
        {
            var a = this;
            inverse = Identity;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-14)
                {
                    inverse = default;
                    return false;
                }
                for (int k = 0; k < 4; k++)
                {
                    (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                    (inverse[c, k], inverse[p, k]) = (inverse[p, k], inverse[c, k]);
                }
                var d = a[c, c];
                for (int k = 0; k < 4; k++) { a[c, k] /= d; inverse[c, k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    var f = a[r, c];
                    for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inverse[r, k] -= f * inverse[c, k]; }
                }
            }
            return true;
        }

        public Point3d[] TransformList(IEnumerable<Point3d> points)
        {
            var t = this;
            return points.Select(p => t * p).ToArray();
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            var w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 16; i++)
                if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false;
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public override bool Equals(object obj) => obj is Transform t && t == this;
        public override int GetHashCode() => (M00, M11, M22, M03, M13, M23).GetHashCode();
    }
}
