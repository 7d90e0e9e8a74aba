/*
 * Checks the plug-in's host-free rules: element URN parsing, building and comparison, 3D bounding
 * box arithmetic, BasicTaskRunner's result order and error flow, ApiErrorInfo's unwrapping of
 * per-service exceptions, enum-to-JSON wire values, error-path JSON round trips and GeoJSON
 * parsing. No test here goes through Host, so they need no UI thread or sign-in. The tests share
 * no state, apart from the two URN constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Forma;
using Forma.Elements;
using Forma.GeoJson;
using Forma.Integrate;
using FormaTypes;
using Xunit;

namespace FormaTests
{
    public class FormaRulesTests
    {
        /// <summary>
        /// Seven colon-separated parts; the first test reads the last four as system "basic", auth
        /// context "pro_a", id "el-1" and revision "3".
        /// </summary>
        const string Urn = "urn:adsk-forma-elements:basic:pro_a:el-1:3";
        const string NoRevision = "urn:adsk-forma-elements:basic:pro_a:el-1";

        [Fact]
        public void ParsesAndBuildsElementUrns()
        {
            // assembleUrn fills Urn and UrnWithoutRevision as well; the part after the revision is
            // the key path, kept whole with its slash.
            var c = UrnHandling.ParseElementUrn(Urn + ":a/b", assembleUrn: true);
            Assert.Equal(("basic", "pro_a", "el-1", "3", "a/b", Urn, NoRevision), (c.System, c.AuthContext, c.Id, c.Revision, c.KeyPath, c.Urn, c.UrnWithoutRevision));
            Assert.Equal(Urn + ":a/b", UrnHandling.CreateElementUrn(c));
            // With no key path, CreateElementUrn gives back the bare URN with no trailing colon.
            c.KeyPath = null;
            Assert.Equal(Urn, UrnHandling.CreateElementUrn(c));
            // With revisionIsOptional, a URN ending at the id parses with an empty revision, and
            // Urn is the input unchanged.
            var optional = UrnHandling.ParseElementUrn(NoRevision, true, revisionIsOptional: true);
            Assert.Equal(("", NoRevision), (optional.Revision, optional.Urn));
            // Without that flag a missing revision gives null, and IdFromUrn follows the same
            // rule.
            Assert.Null(UrnHandling.ParseElementUrn(NoRevision));
            Assert.Null(UrnHandling.IdFromUrn(NoRevision));
            Assert.Null(UrnHandling.ParseElementUrn("urn:other:basic:pro_a:el-1:3"));
            // Only one part may follow the revision: ":k:more" is rejected rather than read as key
            // path "k:more".
            Assert.Null(UrnHandling.ParseElementUrn(Urn + ":k:more"));
            // Null input gives null rather than an exception.
            Assert.Null(UrnHandling.ParseElementUrn(null));
        }

        [Fact]
        public void SplitsRevisionAndKeyPathOffUrns()
        {
            // The revision is dropped while the key path stays: "...el-1:3:k" becomes "...el-1:k".
            Assert.Equal(NoRevision + ":k", UrnHandling.DropRevisionFromUrnAndKeyPath(Urn + ":k"));
            Assert.Equal(NoRevision, UrnHandling.GetElementUrnWithoutRevision(Urn + ":k"));
            // Both revision and key path are ignored here: revision 3 against revision 9 with key
            // "k" still compares equal, while a different id does not.
            Assert.True(UrnHandling.EqualElementUrnsWithoutRevision(Urn, NoRevision + ":9:k"));
            Assert.False(UrnHandling.EqualElementUrnsWithoutRevision(Urn, "urn:adsk-forma-elements:basic:pro_a:el-2:3"));
            Assert.Equal("k", UrnHandling.GetKeyPathFromUrnAndKeyPath(Urn + ":k"));
            // No key path gives null, not an empty string, here and in SplitUrnAndKeyPath below.
            Assert.Null(UrnHandling.GetKeyPathFromUrnAndKeyPath(Urn));
            Assert.Equal((Urn, "k"), UrnHandling.SplitUrnAndKeyPath(Urn + ":k"));
            Assert.Equal((Urn, (string)null), UrnHandling.SplitUrnAndKeyPath(Urn));
        }

        /// <summary>
        /// Compares Min then Max with exact double equality, so the expected values below are
        /// chosen to be exactly representable.
        /// </summary>
        static void AssertBox(BoundingBox3D b, params double[] v) => Assert.Equal(v, new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z });

        [Fact]
        public void BoundingBoxGrowsAndTransforms()
        {
            var b = new BoundingBox3D();
            Assert.False(b.IsValid());
            // maxOffset raises only Max.Z: points up to z = 2 give Max.Z 5, while Min.Z stays 0.
            b.Add(new[] { new Point3D(0, 0, 0), new Point3D(10, 4, 2) }, null, maxOffset: 3);
            AssertBox(b, 0, 0, 0, 10, 4, 5);
            // Adding an empty box changes nothing; the transform's point at -100 never reaches the
            // bounds.
            b.Add(new BoundingBox3D(), p => new Point3D(-100, -100, -100));
            AssertBox(b, 0, 0, 0, 10, 4, 5);
            // Every corner is transformed: here (0,4) and (10,0) give the new extremes.
            var turned = new BoundingBox3D();
            turned.Add(b, p => new Point3D(p.X - p.Y, p.X + p.Y, p.Z));
            // The Y extremes come from (0,0,z), giving 0, and (10,4,z), giving 14.
            AssertBox(turned, -4, 0, 0, 10, 14, 5);
            // The point's Z of 50 is ignored and -1 is used instead, so only Min.Z moves; (1,1)
            // lies inside in X and Y.
            b.Add2D(new[] { new Point3D(1, 1, 50) }, -1, null);
            AssertBox(b, 0, 0, -1, 10, 4, 5);
            // Each axis grows by half its size in total, a quarter on each side: X size 10 moves
            // by 2.5, Y size 4 by 1, Z size 6 (from -1 to 5) by 1.5.
            b.EnlargeByFactor(0.5);
            AssertBox(b, -2.5, -1, -2.5, 12.5, 5, 6.5);
            // Coordinates are scaled about the origin, not the centre: -2.5 becomes -5 and 12.5
            // becomes 25.
            b.Scale(2);
            AssertBox(b, -5, -2, -5, 25, 10, 13);
            // Mid is the average of Min and Max, (-5 + 25) / 2 = 10; Size is Max - Min, 25 - (-5)
            // = 30.
            Assert.Equal(new Point3D(10, 4, 4), b.Mid());
            Assert.Equal(new Point3D(30, 12, 18), b.Size());
            var flat = new BoundingBox3D();
            // After adding 2D points only, X and Y are set but the box still reports itself as not
            // valid.
            flat.Add2DNoTransform(new[] { new Point2D(1, 2), new Point2D(3, -1) });
            Assert.Equal((1, -1, 3, 2, false), (flat.Min.X, flat.Min.Y, flat.Max.X, flat.Max.Y, flat.IsValid()));
        }

        [Fact]
        public void TaskRunnerKeepsTheOrderOfResults()
        {
            // With false, tasks run inline on the caller, so ran is filled as soon as AddTask
            // returns and a task's exception leaves AddTask itself.
            var seq = new BasicTaskRunner(false);
            var ran = new List<int>();
            seq.AddTask(() => ran.Add(1));
            Assert.Equal(new[] { 1 }, ran);
            Assert.Throws<InvalidOperationException>(() => seq.AddTask(() => throw new InvalidOperationException()));
            seq.AddTask(() => 5);
            // An Action task yields the default 0. The failed task left no slot, so the results
            // are [0, 5] in the order the tasks were added.
            Assert.Equal(new[] { 0, 5 }, seq.GetResults<int>());

            int caller = Thread.CurrentThread.ManagedThreadId;
            var par = new BasicTaskRunner(true);
            // The first task sleeps yet still comes first in the results, so the results follow
            // the order of adding, not the order of completion.
            par.AddTask(() => { Thread.Sleep(200); return 7; });
            par.AddTask(() => ran.Add(2));
            par.AddTask(() => Thread.CurrentThread.ManagedThreadId);
            var results = par.GetResults<int>();
            Assert.Equal((7, 0), (results[0], results[1]));
            // Parallel tasks run on a thread other than the caller's.
            Assert.NotEqual(caller, results[2]);
            Assert.Equal(new[] { 1, 2 }, ran);
            var failing = new BasicTaskRunner(true);
            failing.AddTask(() => throw new InvalidOperationException());
            // A failing parallel task surfaces from Finish wrapped in an AggregateException.
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(failing.Finish).InnerException);
        }

        [Theory]
        [InlineData(typeof(Forma.Integrate.ApiException))]
        [InlineData(typeof(Forma.Proposal.ApiException))]
        [InlineData(typeof(Forma.Elements.ApiException))]
        [InlineData(typeof(Forma.Geometry.ApiException))]
        [InlineData(typeof(Forma.Library.ApiException))]
        [InlineData(typeof(Forma.Site.ApiException))]
        [InlineData(typeof(Forma.SunAnalysis.ApiException))]
        [InlineData(typeof(Forma.Terrain.ApiException))]
        public void ApiErrorInfoUnwrapsEachServiceException(System.Type type)
        {
            // Every service's ApiException is built through reflection with a (status code,
            // message) constructor.
            var ex = (Exception)Activator.CreateInstance(type, 409, "conflict");
            // The double AggregateException wrapping checks that From looks through nested
            // aggregates to the API exception.
            var info = ApiErrorInfo.From(new AggregateException(new AggregateException(ex)));
            Assert.Equal((409, ex.Message), (info.StatusCode, info.Message));
        }

        [Fact]
        public void ApiErrorInfoGivesMinusOneForOtherExceptions()
        {
            // A non-API exception gives status -1 and keeps its message.
            var info = ApiErrorInfo.From(new InvalidOperationException("boom"));
            Assert.Equal((-1, "boom"), (info.StatusCode, info.Message));
        }

        [Fact]
        public void EnumsTakeTheApiValues()
        {
            var rep = JsonSerializer.Deserialize<Representation>("{\"type\":\"embedded-json\",\"selection\":{\"type\":\"startsWith\",\"value\":\"t\"}}");
            // Wire names differ from member names: "startsWith" maps to Inclusive.
            Assert.Equal((RepresentationType.EmbeddedJson, RepresentationSelectionType.Inclusive), (rep.Type, rep.Selection.Type));
            Assert.Equal(RepresentationSelectionType.Equals, JsonSerializer.Deserialize<RepresentationSelection>("{\"type\":\"equals\"}").Type);
            // Matching is case-sensitive: "StartsWith" is rejected with a JsonException.
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<RepresentationSelection>("{\"type\":\"StartsWith\"}"));
            Assert.Equal("{\"type\":\"equals\",\"value\":\"n\"}", JsonSerializer.Serialize(new Selection { Type = SelectionType.Glb, Value = "n" }));
            // Several enum types share wire strings, and a value with no member (7) is written as
            // its number inside a string.
            Assert.Equal("[\"linked\",\"linked\",\"equals\",\"transfer\",\"7\"]",
                JsonSerializer.Serialize(new object[] { LinkedType.Reference, Forma.Integrate.Type.Reference, Selection2Type.Glb, LicensingAttributionAction.TRANSFER, (RepresentationType)7 }));
            // Without an EnumMember value the name is used.
            var byName = new JsonSerializerOptions { Converters = { new EnumMemberJsonConverterFactory() } };
            Assert.Equal("\"Monday\"", JsonSerializer.Serialize(DayOfWeek.Monday, byName));
            Assert.Equal(DayOfWeek.Friday, JsonSerializer.Deserialize<DayOfWeek>("\"Friday\"", byName));
        }

        [Fact]
        public void ErrorPathStepsKeepTheirJsonForm()
        {
            // The path mixes a string, a number and an object. Each step keeps a scalar under
            // "value" and an object's fields as their own keys.
            var errors = JsonSerializer.Deserialize<Forma.Terrain.Errors>("{\"path\":[\"children\",0,{\"a\":1,\"b\":\"x\"}]}");
            var steps = errors.Path.ToList();
            Assert.Equal("children", ((JsonElement)steps[0].AdditionalProperties["value"]).GetString());
            Assert.Equal(new[] { "a", "b" }, steps[2].AdditionalProperties.Keys);
            // Serializing the steps gives back the original JSON array unchanged.
            Assert.Equal("[\"children\",0,{\"a\":1,\"b\":\"x\"}]", JsonSerializer.Serialize(errors.Path));
        }

        [Fact]
        public void GeoJsonParserReadsGeometriesAndStrokes()
        {
            // Geometry type names match regardless of case ("POLYGON"). A stroke may be a string
            // (a colour), an object (colour and width) or a number, and each form is checked
            // below.
            var f = GeoJsonParser.Parse(@"{""type"":""FeatureCollection"",""features"":[
                {""id"":""a"",""geometry"":{""type"":""POLYGON"",""coordinates"":[[[1,2],[3,4,5]]]},""properties"":{""height"":7,""stroke"":""#fff""}},
                {""id"":""b"",""geometry"":{""type"":""LineString"",""coordinates"":[[1,2],[3,4,5],[6,7]]},""properties"":{""stroke"":{""color"":""red"",""lineWidth"":2}}},
                {""id"":""c"",""geometry"":{""type"":""MultiPolygon"",""coordinates"":[[[[0,0,1]]],[[[2,2]]]]},""properties"":{""stroke"":5}},
                {""id"":""d"",""geometry"":{""type"":""Point"",""coordinates"":[1,2]}},
                {""id"":""e"",""geometry"":{""type"":""Polygon""}}]}").Features;
            // A two-value position gets Z = 0, and a three-value one keeps its Z.
            Assert.Equal(new[] { new Point3D(1, 2, 0), new Point3D(3, 4, 5) }, f[0].Geometry.Coordinates[0]);
            Assert.Equal((7.0, "#fff"), (f[0].Properties.Height, f[0].Properties.Stroke.Color));
            // A line string vertex's Z is skipped.
            Assert.Equal(new[] { 1.0, 2, 3, 4, 6, 7 }, f[1].Geometry.LineStringCoordinates.SelectMany(p => new[] { p.X, p.Y }));
            Assert.Equal(("red", (double?)2), (f[1].Properties.Stroke.Color, f[1].Properties.Stroke.LineWidth));
            // Indices are polygon, ring, point: the second polygon's only point, [2,2], read with
            // Z = 0.
            Assert.Equal(new Point3D(2, 2, 0), f[2].Geometry.MultiPolygonCoordinates[1][0][0]);
            // A numeric stroke gives no stroke at all.
            Assert.Null(f[2].Properties.Stroke);
            // Both a Point and a Polygon with no coordinates leave all three coordinate lists
            // null.
            foreach (var g in new[] { f[3].Geometry, f[4].Geometry })
                Assert.True(g.Coordinates == null && g.MultiPolygonCoordinates == null && g.LineStringCoordinates == null);
        }
    }
}
