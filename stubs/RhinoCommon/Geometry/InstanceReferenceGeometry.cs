// Stand-in for the CAD host's RhinoCommon geometry (a block instance given as geometry, e.g. a nested
// block inside a block definition).
using System;

namespace Rhino.Geometry
{
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);

        public override bool Transform(Transform xf)
        {
            Xform = xf * Xform;
            return true;
        }

        // The definition's geometry lives in the document, out of reach from here.
        public override BoundingBox GetBoundingBox(Transform xf) => BoundingBox.Empty;
    }
}
