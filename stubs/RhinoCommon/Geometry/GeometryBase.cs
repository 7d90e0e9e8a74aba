// Stand-in for the CAD host's RhinoCommon geometry (common base of geometry objects).
using System;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;

        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xf);
        public abstract BoundingBox GetBoundingBox(Transform xf);

        /// <summary>
        /// Ignores accurate; RhinoCommon may give a looser box when false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Geometry.Transform.Identity);

        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(new Vector3d(x, y, z)));
    }
}
