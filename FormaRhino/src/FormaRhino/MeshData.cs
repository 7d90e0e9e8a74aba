/*
 * Builds Rhino meshes for one category of site content and draws them in the viewport as a display
 * conduit. Meshes come either from site elements' "volumeMesh" representations or from road curves
 * projected onto terrain. Each build call switches drawing off, appends to the shared Meshes list
 * and Licensing map, and then switches drawing back on and sets Constructed. The draw and
 * bounding-box callbacks lock ThreadLock and apply the site transform from MainModel. Dispose does
 * nothing unless a build has set Constructed.
 */
using Forma.Elements;
using FormaRhinoCore;
using static FormaRhinoCore.Utils;
using FormaTypes;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using SharpGLTFWrapper;
using System;
using System.Collections.Generic;
using System.Linq;

using Transform = Rhino.Geometry.Transform;

namespace FormaRhino
{
/// <summary>
/// This class/Rhino DisplayConduit handles the drawing of meshes to our viewport.
/// </summary>
public class MeshData : DisplayConduit, IDisposable
{
    /// <summary>
    /// Holds only the latest failure message; later failures overwrite earlier ones and nothing
    /// here clears it.
    /// </summary>
    public string ErrorMessage;
    /// <summary>
    /// Held by the bounding-box and draw callbacks while they read the geometry list.
    /// </summary>
    internal readonly object ThreadLock = new object();

    private readonly List<Mesh> Meshes = new List<Mesh>();
    /// <summary>
    /// Maps each built mesh to its licensing data; road meshes get a null value when their outer
    /// curve has no entry.
    /// </summary>
    internal readonly Dictionary<GeometryBase, Licensing> Licensing = new Dictionary<GeometryBase, Licensing>();
    /// <summary>
    /// Set only when a build finishes with drawing enabled; Dispose checks it before releasing
    /// geometry.
    /// </summary>
    internal bool Constructed;
    internal System.Drawing.Color DisplayColor;
    internal readonly DisplayMaterial Material;
    /// <summary>
    /// Used only when AllGeometry yields a Curve.
    /// </summary>
    internal int CurveThickness = 1;

    public MeshData(System.Drawing.Color col, double transparency = 0)
    {
        DisplayColor = col;
        // Transparency runs from 0 (opaque) to 1; at exactly 1 PostDrawObjects draws wireframes
        // instead of shaded faces.
        Material = new DisplayMaterial(col, transparency);
    }

    /// <summary>
    /// Build meshes from a collections of children, using the site info for level-specific info. 
    /// </summary>
    public void FromChildElements(SiteInfo info, Category category, bool skipDuplicates = false)
    {
        // Drawing is switched back on only at the end, so returning early on empty content leaves
        // the conduit disabled and not constructed.
        Enabled = false;
        var content = GetContent(info, category);
        string name = CategoryMeshData.GetCategoryName(category);
        string objs = name.ToLower();
        // Gives a readable plural for the error message, e.g. "Some generic objects could not be
        // imported".
        if (objs == "generic") objs = "generic objects";


        // Check for bad input
        if (!content.Any()) return;

        // Build meshes
        foreach (var child in content)
        {
            // With skipDuplicates set, any child whose URN is flagged as possibly duplicated is
            // skipped.
            if (skipDuplicates && info.PossiblyDuplicateContent.Contains(child.Urn)) continue;

            var element = info.GetElementByUrn(child.Urn);
            // Elements without a "volumeMesh" representation are skipped with no error message.
            if (element?.Representations != null && element.Representations.TryGetValue("volumeMesh", out Representation representation))
            {
                // The selection value and its Inclusive flag are passed on, so only the selected
                // part of the blob's node is read.
                var rhinoMeshes = info.Caller.GetMeshesForNode(representation.BlobId,
                    representation.Selection?.Value, representation.Selection?.Type == RepresentationSelectionType.Inclusive);

                if (rhinoMeshes == null)
                {
                    ErrorMessage = $"Some {objs} could not be imported - mesh data missing.";
                    continue;
                }


                // Rhino transform products apply the right operand first, so the child's placement
                // is applied before the site scale.
                var tf = info.ScaleTf * child.GetRhinoTransform();
                var licensing = FormaRhinoCore.Utils.GetLicensingData(element, name);

                //Generate Rhino meshes
                Meshes.AddRange(rhinoMeshes.Select((mesh) => FormaRhinoCore.Utils.BuildMesh(mesh, tf, Licensing, licensing)));
            }
        }

        Enabled = true;
        Constructed = true;
    }


    #region DisplayConduit functions

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        lock (ThreadLock)
        {
            var geo = AllGeometry();
            if(geo.Count == 0) return;

            MainModel.GetSiteTransform(e.RhinoDoc, out Transform tf);

            var box = BoundingBox.Empty;
            foreach (var f in geo)
            {
                // Null or already disposed geometry is left out of the box.
                if (f != null && !f.Disposed) box.Union(f.GetBoundingBox(tf));
            }

            e.IncludeBoundingBox(box);
        }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (!Enabled) return;

        if (!MainModel.GetSiteTransform(e.RhinoDoc, out var tf)) return;


        lock (ThreadLock)
        {
            var geo = AllGeometry();
            if (geo.Count == 0) return;

            // Geometry stays in local coordinates; the site transform is applied at draw time and
            // reset to identity afterwards so later drawing is not shifted.
            e.Display.ModelTransform = tf;

            foreach (var f in geo)
            {
                if (f is Mesh m)
                {
                    // Exact comparison: only a fully transparent material switches to wireframe.
                    if (Material.Transparency == 1)
                    {
                        e.Display.DrawMeshWires(m, DisplayColor);
                    }
                    else
                    {
                        e.Display.DrawMeshShaded(m, Material);
                    }
                }
                else if (f is Curve c)
                {
                    e.Display.DrawCurve(c, DisplayColor, CurveThickness);
                }
            }

            e.Display.ModelTransform = Transform.Identity;
        }
    }



    public virtual void Dispose()
    {
        // Geometry from a build that returned before setting Constructed is not released here.
        if (!Constructed) return;

        foreach (var g in AllGeometry()) g?.Dispose();

        Meshes.Clear();
        Licensing.Clear();
        Enabled = false;
    }
    #endregion



    #region ----------------- Aux Funcs -----------------
    /// <summary>
    /// Returns a new list on each call, so callers can iterate it while the field changes.
    /// </summary>
    public virtual List<GeometryBase> AllGeometry()
        => Meshes.Cast<GeometryBase>().ToList();
    #endregion




    #region Roads specific stuff

    /// <summary>
    /// Construct a mesh for a road strip.
    /// </summary>
    internal void FromRoadData(CurveData cd, TerrainData terrainData, Transform scaleTf)
    {
        Enabled = false;

        if (terrainData == null)
        {
            ErrorMessage = "Could not make roads - terrain data is missing!";
            return;
        }
        // 15 degrees in radians, about 0.2618, passed to CreatePatch.
        var angleTolerance = 15.0 * (Math.PI / 180);
        if (cd.Curves.Any() == false) return; // check for bad input

        // M00 is read as a uniform scale; with M00 = 1000 the offset passed to ProjectCurve is
        // 500.
        var scale = scaleTf.M00;
        var offset = 0.5 * scale;



        // Build meshes
        foreach (var curves in cd.Curves)
        {
            Polyline polyline = terrainData.ProjectCurve(curves[0], offset, scale);
            if (polyline == null)
            {
                ErrorMessage = "Some roads could not be created.";
                continue;
            }

            Mesh mesh;
            // One curve is a closed outline to triangulate; with two or more, the second is an
            // inner boundary and any others are ignored.
            if (curves.Count == 1)
            {
                var meshFaces = polyline.TriangulateClosedPolyline();
                if (meshFaces == null || meshFaces.Length == 0)
                {
                    ErrorMessage = "Some roads could not be created.";
                    continue;
                }
                mesh = new Mesh();
                // Vertices are added in polyline order so the face indices from triangulation
                // refer to the right points.
                mesh.Vertices.AddVertices(polyline);
                mesh.Faces.AddFaces(meshFaces);
            }
            else
            {
                PolylineCurve inner = terrainData.ProjectCurve(curves[1], offset, scale)?.ToPolylineCurve();
                if (inner == null)
                {
                    ErrorMessage = "Some roads could not be created.";
                    continue;
                }

                // The inner curve goes in as an inner boundary, leaving a hole; trimback is off
                // and 2 divisions are used.
                mesh = Mesh.CreatePatch(polyline, angleTolerance, null, new PolylineCurve[] { inner }, null, null, false, 2);
                if (mesh == null)
                {
                    ErrorMessage = "Some roads could not be created.";
                    continue;
                }
            }

            // Vertex and face normals are computed so shaded drawing lights the road correctly.
            mesh.Normals.ComputeNormals();
            mesh.FaceNormals.ComputeFaceNormals();


            Meshes.Add(mesh);

            // Licensing is looked up by the outer curve only.
            cd.Licensing.TryGetValue(curves[0], out Licensing licensing);
            Licensing[mesh] = licensing;
        }


        // Meshes also counts earlier content, so one earlier mesh is enough to enable drawing even
        // if every road here failed.
        if (Meshes.Count > 0)
        {
            Enabled = true;
            Constructed = true;
        }
    }
    #endregion





    private List<Child> GetContent(SiteInfo info, Category category)
    {
        switch (category)
        {
            case Category.Buildings:
                return info.Buildings;
            case Category.Constraints:
                return info.Constraints;
            case Category.Generic:
                return info.Generic;
            case Category.Vegetation:
                return info.Trees;
            default:
                // Any other category gives an empty list, so FromChildElements returns without
                // building.
                return new List<Child>();
        }
    }
}
}
