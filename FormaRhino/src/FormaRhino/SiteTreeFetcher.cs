using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Forma;
using Forma.Elements;
using SharpGLTFWrapper;

namespace FormaRhino;

// Thin wrapper over ProposalTreeFetcher. Parses each element's VolumeMesh GLB payload into
// a Reader and sorts the element tree into a SiteInfo.
internal class SiteTreeFetcher
{
    /// <summary>
    /// Every lookup, blob fetch and GeoJSON decode goes through this wrapped fetcher.
    /// </summary>
    private readonly ProposalTreeFetcher fetcher;

    // Reader caches parsed GLB payloads by blobId.
    public Reader Caller = new Reader();

    // Published-AXM representation key.
    private const string AxmRepresentationKey = "axm";

    /// <summary>
    /// Only blobs of this representation are parsed up front; other representations are read on
    /// demand.
    /// </summary>
    private const string VolumeMeshRepresentationKey = "volumeMesh";
    private const string TerrainShapeRepresentationKey = "terrainShape";

    private SiteTreeFetcher(ProposalTreeFetcher fetcher)
    {
        this.fetcher = fetcher;
    }

    /// <summary>
    /// Blocks until the tree is fetched and all volume-mesh GLBs are parsed; returns null when the
    /// inner fetch fails.
    /// </summary>
    public static SiteTreeFetcher Fetch(Forma.FormaClient client, string siteId, string proposalId)
    {
        var inner = ProposalTreeFetcher.Fetch(client, siteId, proposalId);
        if (inner == null) return null; // Caller formats its own user-facing message.

        var instance = new SiteTreeFetcher(inner);
        instance.ParseAndCacheGLBs();
        return instance;
    }

    // Finds all VolumeMesh representations and parses the GLBs,
    // especially the volume meshes containing the buildings.
    private void ParseAndCacheGLBs()
    {
        // Each blob is parsed independently, so the work is spread across the thread pool.
        var volumeMeshBlobIds = fetcher.ElementsByUrn.Values
            .Select(e => e.Representations != null
                         && e.Representations.TryGetValue(VolumeMeshRepresentationKey, out var rep)
                ? rep.BlobId
                : null)
            .Where(blobId => blobId != null)
            .Distinct()
            .ToList();

        // Blobs are de-duplicated first, so each blobId is fetched and parsed once;
        // Reader.ParseAndCacheGLB is called from several threads at once.
        Parallel.ForEach(volumeMeshBlobIds, blobId =>
        {
            var glbBytes = fetcher.GetBlobBytes(blobId);
            // A blob with no bytes is skipped, leaving no cache entry for that blobId.
            if (glbBytes != null) Caller.ParseAndCacheGLB(blobId, glbBytes);
        });
    }

    // Blocked-blob accessor proxies through to the inner fetcher.
    public bool AnyElementBlockedByLicense => fetcher.AnyElementBlockedByLicense;

    // Per-URN element lookup, proxied to the inner fetcher.
    public Forma.Elements.FormaElement Get(string urn) => fetcher.Get(urn);

    // GeoJSON blob decode proxies through to the inner fetcher.
    public System.Collections.Generic.List<Forma.GeoJson.Feature> GetGeoJsonFeatures(
        Forma.Elements.Representation rep
    ) => fetcher.GetGeoJsonFeatures(rep);

    // Build a Forma-DTO Transform from a RhinoCommon transform via the existing FormaRhinoCore.Extensions helpers.
    private static Forma.Elements.Transform ToFormaTransform(Rhino.Geometry.Transform tf)
    {
        var manual = new Forma.Elements.Transform();
        // Copies the values in the order TransformToForma yields them.
        foreach (double d in FormaRhinoCore.Extensions.TransformToForma(tf)) manual.Add(d);
        return manual;
    }

    private static bool IsAxm(Forma.Elements.FormaElement element)
    {
        return element.Representations != null
            && element.Representations.ContainsKey(AxmRepresentationKey);
    }

    /// <summary>
    /// Attaches this fetcher to the SiteInfo before walking, so later lookups through the SiteInfo
    /// work even when the root is missing.
    /// </summary>
    public void Populate(SiteInfo info)
    {
        info.Fetcher = this;

        var root = Get(fetcher.RootUrn);
        if (root == null) return;

        var children = root.Children;
        if (children != null)
        {
            foreach (var child in children)
            {
                var element = Get(child.Urn);
                if (element != null)
                    WalkElement(info, element, child, Rhino.Geometry.Transform.Identity, false);
            }
        }

        // Without a site limit element, the boundary is calculated from the terrain.
        if (info.SiteLimits.Count == 0)
        {
            // Falls back only when no site_limit element produced a ring; runs after the walk so
            // Terrain is already set.
            var limit = FormaRhinoCore.Utils.PointsFromTerrain(info.Terrain);
            if (limit != null) info.SiteLimits.Add(limit);
        }
    }

    private void ProcessSiteLimit(SiteInfo info, Forma.Elements.FormaElement elem, Rhino.Geometry.Transform childTf)
    {
        // Site limits without a terrainShape representation add nothing.
        if (elem.Representations == null
            || !elem.Representations.TryGetValue(TerrainShapeRepresentationKey, out var shapeRep)) return;

        var features = GetGeoJsonFeatures(shapeRep);
        if (features == null) return;

        info.SiteLimits.AddRange(features.Select(feat =>
        {
            // Takes only the outer ring (first coordinate list) of each feature; holes are
            // ignored.
            var coords = feat.Geometry?.Coordinates?.FirstOrDefault();
            var vecs = coords?.Select(pt =>
            {
                return new Rhino.Geometry.Point3d(pt.X, pt.Y, pt.Z);
            }).ToList();

            // Ensure polygon ring is closed (first == last)
            if (vecs?.Count > 0 &&
                 vecs.Last().EpsilonEquals(vecs.First(), 0.0001) == false)
            {
                // Closes the ring when the last point differs from the first by more than 0.0001,
                // e.g. a 4-point square becomes 5 points.
                vecs.Add(vecs.First());
            }

            // A feature without coordinates gives null, which is left out of SiteLimits.
            if (vecs == null)
                return null;

            // Rings are stored in world space using the accumulated child transform.
            return childTf.TransformList(vecs).ToList();
        }).Where(ring => ring != null));
    }

    /// <summary>
    /// Depth-first walk that rewrites each Child's transform to world space and files it by
    /// category.
    /// </summary>
    private void WalkElement(
        SiteInfo info, Forma.Elements.FormaElement element, Child c,
        Rhino.Geometry.Transform parentTransform, bool isAxmAncestor
    )
    {
        // Once an AXM element is met, the flag stays true for its whole subtree.
        var isAxm = isAxmAncestor || IsAxm(element);

        var category = element.Properties?.Category;

        // The child's transform is set to its world transform.
        var childTf = parentTransform * FormaRhinoCore.Extensions.GetRhinoTransform(c);
        // Overwrites the Child's stored transform, so a second walk of the same tree would apply
        // parents twice.
        c.Transform = ToFormaTransform(childTf);

        bool fetchedMesh;
        switch (category)
        {
            // These flat categories return at once, so their children are never visited and AXM
            // handling is skipped.
            case "site_limit":
                ProcessSiteLimit(info, element, childTf);
                return;
            case "road":
                info.Roads.Add(c);
                return;
            case "rails":
                info.Rails.Add(c);
                return;
            case "property_boundary":
                info.Boundaries.Add(c);
                return;
            case "zone":
                info.Zones.Add(c);
                return;
            case "parking":
                info.Parking.Add(c);
                return;
            case "terrain":
                info.Terrain = element;
                fetchedMesh = true;
                break;
            case "floor":
            case "building":
            case "buildings":
                info.CheckIntegrateElementForRhinoId(element, c);
                info.Buildings.Add(c);
                fetchedMesh = true;
                break;
            case "constraints":
                info.CheckIntegrateElementForRhinoId(element, c);
                info.Constraints.Add(c);
                fetchedMesh = true;
                break;
            case "vegetation":
                info.CheckIntegrateElementForRhinoId(element, c);
                info.Trees.Add(c);
                fetchedMesh = true;
                break;
            case "generic":
            // Elements with no category are treated as generic.
            case null:
                info.CheckIntegrateElementForRhinoId(element, c);
                info.Generic.Add(c);
                fetchedMesh = true;
                break;
            default:
                // Unknown categories are not listed, but their children are still walked.
                fetchedMesh = false;
                break;
        }

        // Inside a published AXM, elements of any other category are added as buildings.
        if (isAxm && (fetchedMesh == false))
        {
            // A new Child is added rather than c, carrying the already-computed world transform.
            info.Buildings.Add(new Child
            {
                Urn = c.Urn,
                Transform = ToFormaTransform(childTf)
            });
        }

        var kids = element.Children;
        if (kids == null) return;
        foreach (var childChild in kids)
        {
            // Children whose URN cannot be resolved are skipped along with their subtrees.
            var grandchild = Get(childChild.Urn);
            if (grandchild != null)
                WalkElement(info, grandchild, childChild, childTf, isAxm);
        }
    }
}
