// Stand-in for the CAD host's document (RhinoCommon).
using System;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino
{
    public class RhinoDoc
    {
        static readonly object activeLock = new object();
        static RhinoDoc activeDoc;

        /// <summary>The document the host has open; a new one (layer "Default", metres) on first use.</summary>
        public static RhinoDoc ActiveDoc
        {
            get { lock (activeLock) return activeDoc ??= new RhinoDoc(true); }
        }

        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;

        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public MaterialTable Materials { get; }
        public ViewTable Views { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        /// <summary>The file the document was saved to or opened from; null when never saved.</summary>
        public string Path { get; private set; }

        RhinoDoc(bool defaultLayer)
        {
            Layers = new LayerTable(this);
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Materials = new MaterialTable();
            Views = new ViewTable(this);
            if (defaultLayer)
                Layers.Add(new Layer { Name = "Default" }, true);
        }

        internal void OnLayerTable(LayerTableEventType type, int index) => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(type, index));
        internal void OnAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnBeforeTransform(RhinoObject[] objects) => BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(objects));

        // The host's part: new, save and open. A file keeps the units, the layers and each plug-in's
        // document data (written through WriteDocument); objects, blocks and materials are not kept.

        /// <summary>Closes the active document and makes a new empty one active.</summary>
        public static RhinoDoc New(string templateFileName) => Replace(new RhinoDoc(true));

        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            // The file uses this stub's own binary layout, not the 3dm format the host writes. Of
            // each layer it keeps only the id, name, parent, color, plot weight and deleted flag,
            // unlike the host, which saves every layer setting.
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write((int)ModelUnitSystem);
                var layers = Layers.ToArray();
                w.Write(layers.Length);
                foreach (var l in layers)
                {
                    w.Write(l.Id.ToString());
                    w.Write(l.Name ?? "");
                    w.Write(l.ParentLayerId.ToString());
                    w.Write(l.Color.ToArgb());
                    w.Write(l.PlotWeight);
                    w.Write(l.IsDeleted);
                }
                var plugIns = PlugIn.LoadedPlugIns.Where(p => p.CallShouldWriteDocument(options)).ToArray();
                w.Write(plugIns.Length);
                foreach (var p in plugIns)
                {
                    var archive = new BinaryArchiveWriter();
                    p.CallWriteDocument(this, archive, options);
                    var bytes = archive.ToArray();
                    w.Write(p.Id.ToString());
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
            }
            Path = path;
            return true;
        }

        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = ActiveDoc.Path == filePath;
            var doc = new RhinoDoc(false) { Path = filePath };
            using (var r = new BinaryReader(File.OpenRead(filePath)))
            {
                doc.ModelUnitSystem = (UnitSystem)r.ReadInt32();
                for (int i = r.ReadInt32(); i > 0; i--)
                {
                    var l = new Layer { Id = Guid.Parse(r.ReadString()), Name = r.ReadString(), ParentLayerId = Guid.Parse(r.ReadString()),
                        Color = System.Drawing.Color.FromArgb(r.ReadInt32()), PlotWeight = r.ReadDouble() };
                    doc.Layers.Add(l, true);
                    l.IsDeleted = r.ReadBoolean();
                }
                Replace(doc);
                for (int i = r.ReadInt32(); i > 0; i--)
                {
                    var id = Guid.Parse(r.ReadString());
                    var bytes = r.ReadBytes(r.ReadInt32());
                    PlugIn.LoadedPlugIns.FirstOrDefault(p => p.Id == id)?.CallReadDocument(doc, new BinaryArchiveReader(bytes), new FileReadOptions());
                }
            }
            return doc;
        }

        static RhinoDoc Replace(RhinoDoc doc)
        {
            RhinoDoc old;
            lock (activeLock)
                old = activeDoc;
            if (old != null)
                CloseDocument?.Invoke(old, new DocumentEventArgs(old));
            lock (activeLock)
                activeDoc = doc;
            return doc;
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }
}
