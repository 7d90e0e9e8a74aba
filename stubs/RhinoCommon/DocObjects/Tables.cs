// Stand-in for the CAD host's document tables: layers, objects, block definitions, materials, views (RhinoCommon).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(LayerTableEventType type, int index)
        {
            EventType = type;
            LayerIndex = index;
        }

        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc doc;
        readonly List<Layer> layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        public int Count { get { lock (layers) return layers.Count; } }
        public Layer this[int index] { get { lock (layers) return layers[index]; } }

        public int Add(Layer layer) => Add(layer, false);

        internal int Add(Layer layer, bool quiet)
        {
            // No name is checked, so adding never fails; RhinoCommon returns -1 for a layer whose
            // name is invalid or already used by a sibling.
            lock (layers)
            {
                layer.Index = layers.Count;
                layer.Doc = doc;
                layers.Add(layer);
            }
            if (!quiet)
                doc.OnLayerTable(LayerTableEventType.Added, layer.Index);
            return layer.Index;
        }

        /// <summary>Fails for the last undeleted layer and for a layer that holds objects.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = FindIndex(layerIndex);
            // There is no current layer to refuse here; Rhino also refuses to delete the current
            // layer.
            if (layer == null || layer.IsDeleted || this.Where(l => !l.IsDeleted).Count() == 1 || doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex))
                return false;
            layer.IsDeleted = true;
            doc.OnLayerTable(LayerTableEventType.Deleted, layerIndex);
            return true;
        }

        public Layer FindIndex(int index)
        {
            lock (layers)
                return index >= 0 && index < layers.Count ? layers[index] : null;
        }

        public Layer FindId(Guid layerId) => this.FirstOrDefault(l => l.Id == layerId);

        public Layer FindName(string layerName) =>
            this.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            this.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        public IEnumerator<Layer> GetEnumerator()
        {
            lock (layers)
                return layers.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>Adds a copy of the geometry; without attributes it goes on layer 0.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
            Add(new RhinoObject(geometry.Duplicate(), attributes?.Duplicate()));

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var idef = doc.InstanceDefinitions.FindIndex(instanceDefinitionIndex);
            return idef == null || idef.IsDeleted ? Guid.Empty : Add(new InstanceObject(idef, instanceXform, attributes?.Duplicate()));
        }

        Guid Add(RhinoObject o)
        {
            lock (objects)
                objects.Add(o);
            doc.OnAdd(o);
            return o.Id;
        }

        public RhinoObject FindId(Guid id) => this.FirstOrDefault(o => o.Id == id);

        public RhinoObject Find(Guid objectId) => FindId(objectId);

        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) =>
            this.Where(o => (filter.ObjectTypeFilter == ObjectType.None || (filter.ObjectTypeFilter & o.ObjectType) != 0)
                && (filter.LayerIndexFilter < 0 || o.Attributes.LayerIndex == filter.LayerIndexFilter)).ToArray();

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = FindId(objectId);
            if (o == null)
                return false;
            lock (objects)
                objects.Remove(o);
            o.IsDeleted = true;
            doc.OnDelete(o);
            return true;
        }

        /// <summary>Moves the object in place, or adds a moved copy when deleteOriginal is false.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            if (o == null)
                return Guid.Empty;
            doc.OnBeforeTransform(new[] { o });
            if (!deleteOriginal)
                return Add(o.Transformed(xform));
            if (o is InstanceObject inst)
                inst.InstanceXform = xform * inst.InstanceXform;
            else
                o.Geometry.Transform(xform);
            return o.Id;
        }

        public IEnumerator<RhinoObject> GetEnumerator()
        {
            lock (objects)
                return objects.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable
    {
        readonly RhinoDoc doc;
        readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>Keeps copies of the geometry moved so that basePoint is the origin; -1 when the name is taken.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (Find(name) != null)
                return -1;
            var xf = Geometry.Transform.Translation(Point3d.Origin - basePoint);
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            lock (definitions)
            {
                // A nested block (InstanceReferenceGeometry) becomes an instance of its definition.
                var members = geometry.Select((g, i) =>
                {
                    var a = i < attrs.Count ? attrs[i]?.Duplicate() : null;
                    var o = g is InstanceReferenceGeometry r ? new InstanceObject(definitions.First(d => d.Id == r.ParentIdefId), r.Xform, a) : new RhinoObject(g, a);
                    return o.Transformed(xf);
                }).ToArray();
                definitions.Add(new InstanceDefinition(doc, definitions.Count, name, description, members));
                return definitions.Count - 1;
            }
        }

        public InstanceDefinition FindIndex(int index)
        {
            lock (definitions)
                return index >= 0 && index < definitions.Count ? definitions[index] : null;
        }

        public InstanceDefinition Find(string instanceDefinitionName)
        {
            lock (definitions)
                return definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Deletes the definition together with its instances.</summary>
        public bool Delete(InstanceDefinition item)
        {
            if (item == null || item.IsDeleted)
                return false;
            foreach (var inst in item.GetReferences(0))
                doc.Objects.Delete(inst.Id, true);
            item.IsDeleted = true;
            return true;
        }
    }

    public class MaterialTable
    {
        readonly List<Material> materials = new List<Material>();

        public int Add()
        {
            lock (materials)
            {
                materials.Add(new Material { Index = materials.Count });
                return materials.Count - 1;
            }
        }

        public int Find(string materialName, bool ignoreDeletedMaterials)
        {
            // ignoreDeletedMaterials is not read, since this table never deletes materials;
            // RhinoCommon honours it.
            lock (materials)
                return materials.FindIndex(m => m.Name == materialName);
        }

        public Material FindIndex(int index)
        {
            lock (materials)
                return index >= 0 && index < materials.Count ? materials[index] : null;
        }

        public bool Modify(Material newSettings, int materialIndex, bool quiet)
        {
            lock (materials)
            {
                if (materialIndex < 0 || materialIndex >= materials.Count)
                    return false;
                // The passed Material itself becomes the entry and gets this Index, so later
                // changes to it show in the table; RhinoCommon copies the settings instead.
                newSettings.Index = materialIndex;
                materials[materialIndex] = newSettings;
                return true;
            }
        }
    }

    /// <summary>The document has one view.</summary>
    public class ViewTable
    {
        internal ViewTable(RhinoDoc doc) { ActiveView = new RhinoView(doc); }

        public RhinoView ActiveView { get; }
    }
}
