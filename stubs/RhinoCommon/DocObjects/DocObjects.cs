// Stand-in for the CAD host's document objects: layers, objects, attributes, blocks, materials (RhinoCommon).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class Layer
    {
        internal RhinoDoc Doc;
        string name;
        Guid parentLayerId;

        public Guid Id { get; set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Color Color { get; set; } = Color.Black;
        public double PlotWeight { get; set; }
        public bool IsDeleted { get; internal set; }

        /// <summary>A layer of a document is live: renaming or re-parenting it raises the Modified event.</summary>
        public string Name { get => name; set { name = value; Changed(); } }
        public Guid ParentLayerId { get => parentLayerId; set { parentLayerId = value; Changed(); } }

        /// <summary>"Parent::Child" names from the top-level layer down.</summary>
        public string FullPath => Doc?.Layers.FindId(parentLayerId) is Layer p ? p.FullPath + "::" + Name : Name;

        /// <summary>The undeleted sublayers, or null when there are none.</summary>
        public Layer[] GetChildren()
        {
            var children = Doc?.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == Id).ToArray();
            return children?.Length > 0 ? children : null;
        }

        void Changed() => Doc?.OnLayerTable(Tables.LayerTableEventType.Modified, Index);
    }

    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }

    public class ObjectAttributes
    {
        Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }

        public bool SetUserString(string key, string value)
        {
            userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => userStrings.TryGetValue(key, out var v) ? v : null;

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a.userStrings = new Dictionary<string, string>(userStrings);
            return a;
        }
    }

    [Flags]
    public enum ObjectType
    {
        None = 0,
        Point = 1,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        InstanceReference = 0x1000,
        SubD = 0x40000,
        PolysrfFilter = 0x200000,
        Extrusion = 0x40000000,
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; set; }
        public GeometryBase Geometry { get; internal set; }
        public bool IsDeleted { get; internal set; }

        public virtual ObjectType ObjectType
        {
            get
            {
                switch (Geometry)
                {
                    case Mesh _: return ObjectType.Mesh;
                    case Brep _: return ObjectType.Brep;
                    case Extrusion _: return ObjectType.Extrusion;
                    case Surface _: return ObjectType.Surface;
                    case SubD _: return ObjectType.SubD;
                    case Curve _: return ObjectType.Curve;
                    // Point and any other geometry give None here, while Rhino reports each
                    // object's own type, such as Point for a point object.
                    default: return ObjectType.None;
                }
            }
        }

        /// <summary>A copy of this object moved by xf (for copies and block members placed by an instance).</summary>
        internal virtual RhinoObject Transformed(Transform xf)
        {
            var g = Geometry?.Duplicate();
            g?.Transform(xf);
            return new RhinoObject(g, Attributes.Duplicate());
        }
    }

    /// <summary>A block instance: its definition placed by InstanceXform; it has no geometry of its own.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes) : base(null, attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; internal set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;

        /// <summary>The definition's objects placed by this instance's transform.</summary>
        public RhinoObject[] GetSubObjects() => InstanceDefinition.GetObjects().Select(o => o.Transformed(InstanceXform)).ToArray();

        internal override RhinoObject Transformed(Transform xf) => new InstanceObject(InstanceDefinition, xf * InstanceXform, Attributes.Duplicate());
    }

    public class InstanceDefinition
    {
        readonly RhinoDoc doc;
        readonly RhinoObject[] objects;

        internal InstanceDefinition(RhinoDoc doc, int index, string name, string description, RhinoObject[] objects)
        {
            this.doc = doc;
            this.objects = objects;
            Index = index;
            Name = name;
            Description = description;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Index { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsDeleted { get; internal set; }

        public RhinoObject[] GetObjects() => objects.ToArray();

        /// <summary>The document's instances of this definition (wheretoLook is not told apart).</summary>
        public InstanceObject[] GetReferences(int wheretoLook) =>
            doc.Objects.OfType<InstanceObject>().Where(i => i.InstanceDefinition == this).ToArray();
    }

    public class ObjectEnumeratorSettings
    {
        /// <summary>None means any type.</summary>
        public ObjectType ObjectTypeFilter { get; set; }
        /// <summary>-1 means any layer.</summary>
        public int LayerIndexFilter { get; set; } = -1;
        /// <summary>
        /// FindByFilter does not read this flag, and deleted objects leave the table, so they are
        /// never found; RhinoCommon includes deleted objects when it is true.
        /// </summary>
        public bool DeletedObjects { get; set; }
    }

    public enum TextureType { None, Bitmap, Bump, Transparency, Emap }

    public class Texture
    {
        public string FileName { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class Material
    {
        readonly Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();

        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }

        public bool SetTexture(Texture texture, TextureType which)
        {
            textures[which] = texture;
            return true;
        }

        public Texture GetTexture(TextureType which) => textures.TryGetValue(which, out var t) ? t : null;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        public RhinoTransformObjectsEventArgs(RhinoObject[] objects) { Objects = objects; }
        public RhinoObject[] Objects { get; }
    }
}
