// Stand-in for the CAD host's display: views, display conduits and a pipeline that records what is drawn (RhinoCommon).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        readonly RhinoDoc doc;

        internal RhinoView(RhinoDoc doc)
        {
            this.doc = doc;
            ActiveViewport = new RhinoViewport();
        }

        public RhinoViewport ActiveViewport { get; }

        /// <summary>The host's part: what the last Redraw drew.</summary>
        public DisplayPipeline LastDisplay { get; private set; }

        /// <summary>Asks every enabled conduit for its bounding box, then lets it draw.</summary>
        public void Redraw()
        {
            // Only these two conduit channels run in this stub, and the document's own objects are
            // never drawn; Rhino's redraw also draws the objects and calls the conduit's other
            // channels.
            var conduits = DisplayConduit.EnabledConduits();
            var box = new CalculateBoundingBoxEventArgs(doc);
            foreach (var c in conduits)
                c.CallCalculateBoundingBox(box);
            var e = new DrawEventArgs(doc, new DisplayPipeline());
            foreach (var c in conduits)
                c.CallPostDrawObjects(e);
            LastDisplay = e.Display;
        }
    }

    public class RhinoViewport
    {
        /// <summary>
        /// In RhinoCommon ZoomExtents is a method and zooming moves the viewport camera; here
        /// ZoomBoundingBox only records the box.
        /// </summary>
        public BoundingBox ZoomExtents { get; private set; } = BoundingBox.Empty;

        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid)
                return false;
            ZoomExtents = box;
            return true;
        }
    }

    public class DisplayConduit
    {
        static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();
        bool isEnabled;

        /// <summary>Enabled conduits take part in every view's Redraw.</summary>
        public bool Enabled
        {
            get => isEnabled;
            set
            {
                lock (enabled)
                {
                    isEnabled = value;
                    enabled.Remove(this);
                    if (value)
                        enabled.Add(this);
                }
            }
        }

        internal static DisplayConduit[] EnabledConduits()
        {
            lock (enabled)
                return enabled.ToArray();
        }

        internal void CallCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
        internal void CallPostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display)
        {
            RhinoDoc = doc;
            Display = display;
        }

        public RhinoDoc RhinoDoc { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox box = BoundingBox.Empty;

        /// <summary>
        /// Display is null in this bounding-box pass, unlike Rhino, whose bounding-box event also
        /// carries a pipeline.
        /// </summary>
        internal CalculateBoundingBoxEventArgs(RhinoDoc doc) : base(doc, null) { }

        public BoundingBox BoundingBox => box;

        public void IncludeBoundingBox(BoundingBox box) => this.box.Union(box);
    }

    /// <summary>Records each draw call with the model transform in force.</summary>
    public class DisplayPipeline
    {
        public Transform ModelTransform { get; set; } = Transform.Identity;

        /// <summary>The host's part: what was drawn, in order.</summary>
        public List<(string Method, GeometryBase Geometry, Transform ModelTransform, Color Color, DisplayMaterial Material)> Drawn { get; } =
            new List<(string, GeometryBase, Transform, Color, DisplayMaterial)>();

        public void DrawMeshWires(Mesh mesh, Color color) => Drawn.Add((nameof(DrawMeshWires), mesh, ModelTransform, color, null));

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Drawn.Add((nameof(DrawMeshShaded), mesh, ModelTransform, material.Diffuse, material));

        /// <summary>
        /// Rhino draws the curve that many pixels wide; this stub does not record thickness.
        /// </summary>
        public void DrawCurve(Curve curve, Color color, int thickness) => Drawn.Add((nameof(DrawCurve), curve, ModelTransform, color, null));
    }

    public class DisplayMaterial
    {
        Texture front, back;

        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; set; }
        public double Transparency { get; set; }

        public bool SetBitmapTexture(Texture texture, bool front)
        {
            if (front)
                this.front = texture;
            else
                back = texture;
            return true;
        }

        public Texture GetBitmapTexture(bool front) => front ? this.front : back;
    }
}
