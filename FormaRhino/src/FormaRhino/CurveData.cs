/*
 * Builds Rhino polyline curves for a site's roads, rails, property boundaries, zones and parking,
 * grouped per GeoJSON feature. The constructor picks the child list for the category, resolves
 * each child's element, and chooses a reader by the element's own category string. Roads come from
 * terrain-shape polygons or from line strings widened by mitred offsets; rails come from
 * horizontal-alignment line strings, parking from multipolygons, and anything else from the first
 * polygon ring. Each polyline is moved by the child transform and the site scale, optionally
 * projected onto terrain, and stored with its licensing data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FormaRhinoCore;
using Rhino;
using Rhino.Geometry;

namespace FormaRhino;

internal class CurveData : MeshData
{
    private const double ParkingZOffsetMeters = 0.2;

    /// <summary>
    /// Flattens every group into one list, so callers see individual curves without the per-feature
    /// grouping.
    /// </summary>
    public override List<GeometryBase> AllGeometry() => Curves.SelectMany(c => c).Cast<GeometryBase>().ToList();

    /// <summary>
    /// One inner list per feature reader result: usually a single curve, but a closed road line
    /// gives two rings with the longer one first.
    /// </summary>
    internal readonly List<List<PolylineCurve>> Curves = new();

    public CurveData(
        SiteInfo info,
        System.Drawing.Color col, Category cat,
        TerrainData? terrainData = null,
        int curveThickness = 1
    ) : base(col, 0) {
        // Stays disabled until construction finishes, so an empty category returns early with the
        // data disabled and Constructed never set to true.
        Enabled = false;
        CurveThickness = curveThickness;

        var content = GetContent(info, cat);
        if (content.Count == 0)
            return;

        var categoryName = CategoryMeshData.GetCategoryName(cat);

        // Construct a polyline centreline for each feature.
        foreach (var child in content) {
            var elem = info.GetElementByUrn(child.Urn);
            if (elem == null)
                continue;

            var licensing = elem.GetLicensingData(categoryName);

            // Dispatches on the element's own category string rather than on cat, so an element
            // whose string is not listed falls back to reading the first polygon ring.
            var centrelines = elem.Properties?.Category switch {
                "road" => GetRoadPoints(info, elem),
                "rails" => GetRailPoints(info, elem),
                "parking" => GetParkingPoints(info, elem),
                _ => GetFeaturePoints(info, elem),
            };

            // A null reader result skips the element; a null entry inside it is a line string with
            // fewer than two points and is skipped below.
            if (centrelines is not { } cl) continue;
            var transform = child.GetRhinoTransform();
            foreach (var polylines in cl) {
                if (polylines is not { } pl)
                    continue;
                var centreline = new List<PolylineCurve>();
                foreach (var polyline in pl) {
                    // Transforms the polyline in place; in Rhino's product order the child
                    // transform is applied first, then the site scale.
                    polyline.Transform(info.ScaleTf * transform);
                    PolylineCurve g;
                    // Rails are projected as a whole curve and keep their flat shape if
                    // ProjectCurve returns null; other categories have each vertex projected
                    // separately.
                    if (terrainData is not null && cat is Category.Rails)
                        g = (terrainData.ProjectCurve(polyline.ToPolylineCurve(), 0,info.ScaleTf.M00, false) ??
                             polyline).ToPolylineCurve();
                    else if (terrainData is not null)
                        g = new PolylineCurve(terrainData!.ProjectPoints(polyline.ToArray()));
                    else
                        g = polyline.ToPolylineCurve();
                    // Lifts parking above the other curves; the metre offset is multiplied by the
                    // scale's first diagonal entry so it scales with the site geometry.
                    if (cat is Category.Parking)
                        g.Translate(0.0, 0.0, ParkingZOffsetMeters * info.ScaleTf.M00);
                    // Licensing is keyed by the curve instance, so each projected or translated
                    // curve gets its own entry.
                    Licensing[g] = licensing;
                    centreline.Add(g);
                }

                Curves.Add(centreline);
            }
        }

        Constructed = true;
        Enabled = true;
    }

    public override void Dispose()
    {
        base.Dispose();
        Curves.Clear();
    }

    private List<Forma.Elements.Child> GetContent(SiteInfo info, Category category) {
        // Categories outside this list give an empty list, which makes the constructor return
        // early.
        return category switch {
            Category.Roads => info.Roads,
            Category.Rails => info.Rails,
            Category.Property_boundaries => info.Boundaries,
            Category.Zones => info.Zones,
            Category.Parking => info.Parking,
            _ => [],
        };
    }


    /// <summary>
    /// Returns null when the element has no representations or no terrainShape entry.
    /// </summary>
    private static Forma.Elements.Representation? TerrainShapeRep(Forma.Elements.FormaElement elem) =>
        elem.Representations != null && elem.Representations.TryGetValue("terrainShape", out var value)
            ? value
            : null;

    private static Forma.Elements.Representation? HorizontalAlignmentRep(Forma.Elements.FormaElement elem) =>
        elem.Representations != null && elem.Representations.TryGetValue("horizontalAlignment", out var value)
            ? value
            : null;

    private static IEnumerable<List<Polyline>> GetFeaturePoints(SiteInfo info, Forma.Elements.FormaElement elem) {
        var features = info.GetGeoJsonFeatures(TerrainShapeRep(elem));
        // Features that cannot be read give an empty sequence instead of null.
        return features?.Select(ReadPolygonPoints) ?? Enumerable.Empty<List<Polyline>>();
    }

    private static List<Polyline> ReadPolygonPoints(Forma.GeoJson.Feature feat) {
        var ret = new List<Polyline>();
        // Reads only the first ring of the polygon, so any holes are ignored.
        ret.Add(ClosedRing(feat.Geometry?.Coordinates?.FirstOrDefault()));
        return ret;
    }

    private static List<Polyline>? ReadMultiPolygonPoints(Forma.GeoJson.Feature feat) {
        var multiPolygon = feat.Geometry?.MultiPolygonCoordinates;
        if (multiPolygon == null)
            return null;
        // Produces one closed outer ring per polygon of the multipolygon.
        return multiPolygon
            .Select(polygon => ClosedRing(polygon.FirstOrDefault()))
            .ToList();
    }
    private static Polyline ClosedRing(List<FormaTypes.Point3D>? ring) {
        var pts = ring?.Select(pt => new Point3d(pt.X, pt.Y, pt.Z)).ToList();
        // Closes the ring by repeating its first point unless the last point already lies within
        // 0.0001 of it; a null ring gives an empty polyline.
        if (pts?.Count > 0 && !pts.Last().EpsilonEquals(pts.First(), 0.0001)) {
            pts.Add(pts.First());
        }

        return pts == null ? new Polyline() : new Polyline(pts);
    }

    private static IEnumerable<List<Polyline>> GetParkingPoints(SiteInfo info, Forma.Elements.FormaElement elem) {
        // Multipolygon features
        var features = info.GetGeoJsonFeatures(TerrainShapeRep(elem));
        // Filtering out features without multipolygon coordinates first means
        // ReadMultiPolygonPoints never returns null here.
        return features?
                   .Where(f => f.Geometry?.MultiPolygonCoordinates != null)
                   .Select(ReadMultiPolygonPoints)
               ?? Enumerable.Empty<List<Polyline>>();
    }

    private static IEnumerable<List<Polyline>> GetRailPoints(SiteInfo info, Forma.Elements.FormaElement elem) {
        var features = info.GetGeoJsonFeatures(HorizontalAlignmentRep(elem));
        return features?.Select(ReadLineStringPoints) ?? Enumerable.Empty<List<Polyline>>();
    }

    private static List<Polyline>? ReadLineStringPoints(Forma.GeoJson.Feature feat) {
        var pts = feat.Geometry?.LineStringCoordinates;
        if (pts == null || pts.Count < 2)
            return null;

        // Rail alignments are flattened to zero height and left open; terrain projection in the
        // constructor supplies the height.
        return new List<Polyline> {
            new Polyline(pts.Select(p => new Point3d(p.X, p.Y, 0.0))),
        };
    }

    private IEnumerable<List<Polyline>> GetRoadPoints(SiteInfo info, Forma.Elements.FormaElement elem) {
        // The active document's absolute tolerance is the smallest road width accepted as real.
        double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

        var features = info.GetGeoJsonFeatures(TerrainShapeRep(elem));
        if (features == null)
            return Enumerable.Empty<List<Polyline>>();

        return features.Select(
            (feat) => {
                // Polygon features
                if (feat.Geometry?.Coordinates != null) {
                    return ReadPolygonPoints(feat);
                }

                var pts = feat.Geometry?.LineStringCoordinates;

                if (pts == null || pts.Count < 2)
                    return null;

                // Width is taken from the feature's line width, then its stroke width, then a 6.0
                // default; a width at or below tolerance also falls back to 6.0, and it is halved
                // to get the offset on each side.
                var width = feat.Properties?.LineWidth ?? feat.Properties?.Stroke?.LineWidth ?? 6.0;
                if (width <= tol)
                    width = 6.0;
                width /= 2;

                var start = new Point2d(pts[0].X, pts[0].Y);
                var end = new Point2d(pts[^1].X, pts[^1].Y);

                // Closed polylines
                if (pts.Count > 2 && start.EpsilonEquals(end, 0.01)) {
                    var (left, right) = CreatePolygonFromClosedLineElement(pts, width);
                    var leftPl = new Polyline(left.Select(p => new Point3d(p.X, p.Y, 0.0)));
                    var rightPl = new Polyline(right.Select(p => new Point3d(p.X, p.Y, 0.0)));
                    // Ordering by length puts the longer ring first.
                    if (leftPl.Length > rightPl.Length) {
                        return new List<Polyline> { leftPl, rightPl };
                    }
                    else {
                        return new List<Polyline> { rightPl, leftPl };
                    }
                }

                // Open polylines
                var centreline = CreatePolygonFromOpenLineElement(pts, width)
                    .Select(p => new Point3d(p.X, p.Y, p.Z));
                return new List<Polyline> { new Polyline(centreline) };
            }
        );
    }

    /// <summary>
    /// Builds a closed outline around an open line: the left offsets run from start to end, then
    /// the right offsets run back. For (0,0) to (10,0) with width 3 the result is (0,3), (10,3),
    /// (10,-3), (0,-3). At least two points are required, or First throws.
    /// </summary>
    public static IEnumerable<FormaTypes.Point3D> CreatePolygonFromOpenLineElement(
        IEnumerable<FormaTypes.Point2D> points,
        double width
    ) {
        var l = new List<FormaTypes.Point2D>();
        var r = new List<FormaTypes.Point2D>();

        AppendOffsetPoints(points.First(), points.Skip(1).First(), width, true, l, r);

        // Zips the points into consecutive triples, giving one mitred offset for each interior
        // vertex.
        foreach (
            var (p0, p1, p2) in points.Zip(points.Skip(1), static (p0, p1) => (p0, p1))
                .Zip(points.Skip(2), static (p0, p1) => (p0.p0, p0.p1, p1))) {
            AppendOffsetPoints(p0, p1, p2, width, l, r);
        }

        AppendOffsetPoints(points.Skip(points.Count() - 2).First(), points.Last(), width, false, l, r);
        // Reversing the right side lets the outline continue around the end instead of jumping
        // back to the start.
        r.Reverse();
        return l.Concat(r).Select(pt => new FormaTypes.Point3D(pt.X, pt.Y, 0.0));
    }

    public static (List<FormaTypes.Point2D>, List<FormaTypes.Point2D>) CreatePolygonFromClosedLineElement(
        List<FormaTypes.Point2D> points,
        double width
    ) {
        var l = new List<FormaTypes.Point2D>();
        var r = new List<FormaTypes.Point2D>();

        // The last point repeats the first, so it is excluded; indices wrap with modulo so each
        // real vertex, including the one at index 0 via the final iteration, gets a mitred offset.
        // Left and right stay as separate rings, not one outline; each is closed by repeating its
        // first point.
        var count = points.Count - 1;
        // The caller guarantees more than two points, so count is at least two and l[0] exists
        // after the loop.
        for (var ix = 0; ix < count; ix++) {
            var ix0 = (ix + 1) % count;
            var ix1 = (ix + 2) % count;
            AppendOffsetPoints(points[ix], points[ix0], points[ix1], width, l, r);
        }
        l.Add(l[0]);
        r.Add(r[0]);

        return (l, r);
    }

    private static void AppendOffsetPoints(FormaTypes.Point2D a, FormaTypes.Point2D b, FormaTypes.Point2D c, double dist,
        List<FormaTypes.Point2D> left, List<FormaTypes.Point2D> right) {
        // unitA is the left normal of segment a to b, and unitB is the bisector of that normal and
        // the next segment's normal.
        var unitA = LineUnitVecRot90(a, b);
        var unitB = UnitVectorBetween(unitA, LineUnitVecRot90(b, c));
        // Mitre length: the offset along the bisector is dist / cos(half the turn angle). For a 90
        // degree turn cos is about 0.707, so a half-width of 3 becomes about 4.24. A near-reversal
        // makes the cosine approach zero and the mitre very long; an exact reversal has no
        // bisector, and both offsets stay on b.
        var h = DivideBy(dist, CosAngleBetween(unitA, unitB));
        // The left side is offset along the bisector and the right side against it.
        left.Add(AddScaledVecToPoint(b, unitB, h));
        right.Add(AddScaledVecToPoint(b, unitB, -h));
    }

    private static void AppendOffsetPoints(FormaTypes.Point2D a, FormaTypes.Point2D b, double dist, bool fromStart,
        List<FormaTypes.Point2D> left, List<FormaTypes.Point2D> right) {
        // The left normal of a to b, rotated 90 degrees anticlockwise; coincident points give a
        // zero vector, so both offsets stay on the point.
        var unit = Normalize(a.Y - b.Y, b.X - a.X);
        left.Add(AddScaledVecToPoint(fromStart ? a : b, unit, dist));
        right.Add(AddScaledVecToPoint(fromStart ? a : b, unit, -dist));
    }

    /// <summary>
    /// Non-positive or near-zero divisors give 0 instead of infinity or NaN, which keeps the
    /// results of degenerate vectors finite.
    /// </summary>
    private static double DivideBy(double val, double scale) => scale <= 1e-12 ? 0 : val / scale;

    private static FormaTypes.Point2D ScaleDownBy(double dX, double dY, double scale) =>
        new(DivideBy(dX, scale), DivideBy(dY, scale));

    private static FormaTypes.Point2D Normalize(double dx, double dy) =>
        ScaleDownBy(dx, dy, Math.Sqrt(dx * dx + dy * dy));

    private static FormaTypes.Point2D LineUnitVecRot90(FormaTypes.Point2D a, FormaTypes.Point2D b) =>
        Normalize(a.Y - b.Y, b.X - a.X);

    private static FormaTypes.Point2D UnitVectorBetween(FormaTypes.Point2D vec1, FormaTypes.Point2D vec2) =>
        Normalize(vec1.X + vec2.X, vec1.Y + vec2.Y);

    private static FormaTypes.Point2D AddScaledVecToPoint(FormaTypes.Point2D pt, FormaTypes.Point2D vec,
        double magnitude) => new(pt.X + vec.X * magnitude, pt.Y + vec.Y * magnitude);

    /// <summary>
    /// The dot product; this equals the cosine only because both arguments are unit vectors.
    /// </summary>
    private static double CosAngleBetween(FormaTypes.Point2D vec1, FormaTypes.Point2D vec2) =>
        vec1.X * vec2.X + vec1.Y * vec2.Y;
}
