// Stand-in for the CAD host's texture mapping (RhinoCommon).
using Rhino.Geometry;

namespace Rhino.Render
{
    /// <summary>Planar mapping; the mesh only keeps it, no texture coordinates are computed.</summary>
    public class TextureMapping
    {
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) => new TextureMapping();
    }
}
