// Stand-in for the CAD host's texture mapping (RhinoCommon).
using Rhino.Geometry;

namespace Rhino.Render
{
    /// <summary>Planar mapping: the three intervals along the plane's axes map to 0..1.</summary>
    public class TextureMapping
    {
        Plane plane;
        Interval dx, dy, dz;

        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) =>
            new TextureMapping { plane = plane, dx = dx, dy = dy, dz = dz };

        /// <summary>Texture coordinates of p in t; returns 1.</summary>
        public int Evaluate(Point3d p, Vector3d n, out Point3d t)
        {
            var v = p - plane.Origin;
            t = new Point3d(Normalize(v * plane.XAxis, dx), Normalize(v * plane.YAxis, dy), Normalize(v * plane.ZAxis, dz));
            return 1;
        }

        static double Normalize(double s, Interval i) => i.Length == 0 ? 0 : (s - i.T0) / i.Length;
    }
}
