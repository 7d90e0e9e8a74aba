using System.Collections.Generic;
using System.Text.Json;
using Rhino.DocObjects;
using Forma.Elements;
using Forma.GeoJson;
using FormaRhinoCore;
using Rhino.Geometry;
using Rhino;
using SharpGLTFWrapper;
using System;
using System.Linq;

namespace FormaRhino;

/// <summary>
/// Holds the sorted result of walking a proposal's element tree; Dispose releases nothing.
/// </summary>
public class SiteInfo : IDisposable
{
    /// <summary>
    /// Each entry is one closed ring of world-space points.
    /// </summary>
    public readonly List<List<Point3d>> SiteLimits = new();
    public readonly List<Child> Buildings = new();
    public readonly List<Child> Constraints = new();
    public readonly List<Child> Trees = new();
    public readonly List<Child> Roads = new();
    public readonly List<Child> Rails = new();
    public readonly List<Child> Boundaries = new();
    public readonly List<Child> Zones = new();
    public readonly List<Child> Parking = new();
    public readonly List<Child> Generic = new();
    /// <summary>
    /// Set by the last element of category "terrain" found in the walk.
    /// </summary>
    public Forma.Elements.FormaElement Terrain;

    // Looks up an element by URN; null when it is missing or no fetcher is attached.
    public Forma.Elements.FormaElement GetElementByUrn(string urn) => Fetcher?.Get(urn);

    // Pass-through of SiteTreeFetcher.AnyElementBlockedByLicense for UI gating.
    // Defaults to false when no fetcher is attached.
    public bool ElementsBlockedByLicenseRestrictions => Fetcher?.AnyElementBlockedByLicense ?? false;

    // Calls into fetcher-backed GeoJSON parse for a given representation.
    public List<Feature> GetGeoJsonFeatures(Forma.Elements.Representation rep) =>
        Fetcher?.GetGeoJsonFeatures(rep);

    internal SiteTreeFetcher Fetcher;

    internal Rhino.Geometry.Transform ScaleTf = default;
    public Reader Caller => Fetcher?.Caller;

    public void Dispose()
    {
        // No-op
    }

    // Indicates whether the current site data may contain content that is duplicate to geometry
    // already in the active Rhino document, because the site data was published from the document.
    //
    // Note that it does not necessarily reflect whether the site data has actually been published from this specific document.
    internal bool MayHaveDuplicateGeometry => PossiblyDuplicateContent.Count > 0;
    internal readonly HashSet<string> PossiblyDuplicateContent = new HashSet<string>();

    // Records the URN of the child if the sourceObjectId property of the element identified by the element's URN
    // points to an existing Rhino object.
    internal void CheckIntegrateElementForRhinoId(Forma.Elements.FormaElement e, Child c)
    {
        // A missing, non-string or unparseable sourceObjectId leaves the element unrecorded.
        var sourceObjectId = Utils.TryGetAdditionalProperty(e?.Properties, "sourceObjectId", out var sProp)
                            && sProp.ValueKind == JsonValueKind.String
            ? sProp.GetString()
            : "";
        var foundValidId = Guid.TryParse(sourceObjectId, out Guid existingObjectId);
        if (!foundValidId) return;

        // Looks only in the active document, not in the document the site was loaded into.
        var existingObject = RhinoDoc.ActiveDoc.Objects.FindId(existingObjectId);
        if (existingObject != null)
        {
            // Records the child's URN, which is the key used for duplicate checks.
            PossiblyDuplicateContent.Add(c.Urn);
        }
    }
}
