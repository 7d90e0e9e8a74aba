/*
 * Calls the Forma client library against two projects, pro_example and pro_push. It covers
 * fetching a proposal tree and its blobs, picking GeoJSON features by representation selection,
 * listing and updating proposals, the region and token checks, the terrain texture request and the
 * add-in version check. Expected failures go through Status, which requires the call to throw and
 * returns the status code that ApiErrorInfo reads from the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Forma;
using Forma.Elements;
using Forma.Integrate;
using Forma.Proposal;
using FormaTypes;
using Xunit;

namespace FormaTests
{
    public class FormaClientTests
    {
        const string Eu = "https://app.autodeskforma.eu";

        // pro_push has no region, so it is a US project; a null region is sent as US.
        static FormaClient PushClient() => new FormaClient(new SignIn.Token(SignIn.Tokens().Access)).WithAuth().WithRegion(null);

        /// <summary>
        /// Assert.ThrowsAny accepts any exception type, so AggregateException from .Wait() and
        /// direct API errors both reach ApiErrorInfo.From.
        /// </summary>
        static int Status(Action call) => ApiErrorInfo.From(Assert.ThrowsAny<Exception>(call)).StatusCode;

        [Fact]
        public void FetchesTheExampleProposalTree()
        {
            // One call returns the whole proposal tree: the root, the elements keyed by URN, and
            // access to their blobs.
            var fetcher = ProposalTreeFetcher.Fetch(SignIn.Client(), "pro_example", "example-proposal");
            Assert.Equal("proposal", fetcher.Root.Properties.Category);
            Assert.Contains(fetcher.ElementsByUrn.Values, e => e.Properties.Category == "terrain");
            var terrain = fetcher.ElementsByUrn.Values.First(e => e.Properties.Category == "terrain");
            Assert.NotNull(fetcher.GetBlobBytes(terrain.Representations["volumeMesh"].BlobId));
            Assert.Equal(LicensingAttributionAction.DISPLAY, terrain.Metadata.Licensing.Attributions.Single().Action);
            // The example project has licence-blocked content, unlike the pushed proposal checked
            // later.
            Assert.True(fetcher.AnyElementBlockedByLicense);
        }

        [Fact]
        public void SelectsGeoJsonFeaturesOfTheFetchedRepresentations()
        {
            var f = ProposalTreeFetcher.Fetch(SignIn.Client(), "pro_example", "example-proposal");
            // Builds the element URN from an id at revision 1 and returns the representation under
            // key, which defaults to terrainShape.
            Representation Rep(string id, string key = "terrainShape") => f.Get($"urn:adsk-forma-elements:basic:pro_example:{id}:1").Representations[key];
            // A linked representation made on the spot, pointing at the shared site-shapes blob
            // with the given selection.
            Representation Select(RepresentationSelectionType type, string value) =>
                new Representation { Type = RepresentationType.Linked, BlobId = "site-shapes-geojson", Selection = new RepresentationSelection { Type = type, Value = value } };

            var road = f.GetGeoJsonFeatures(Rep("road-1")).Single();
            Assert.Equal(("road-1", 4, "#808080"), (road.Id, road.Geometry.LineStringCoordinates.Count, road.Properties.Stroke.Color));
            Assert.Equal(2, f.GetGeoJsonFeatures(Rep("parking-1")).Single().Geometry.MultiPolygonCoordinates.Count);
            Assert.Equal("rails-1", f.GetGeoJsonFeatures(Rep("rails-1", "horizontalAlignment")).Single().Id);
            Assert.Equal(60, f.GetGeoJsonFeatures(Rep("zone-1")).Single().Geometry.Coordinates[0][2].Y);
            // Inclusive with "road" finds road-1, while Equals with "road" finds nothing, so
            // Equals needs the full feature id.
            Assert.Equal("road-1", f.GetGeoJsonFeatures(Select(RepresentationSelectionType.Inclusive, "road")).Single().Id);
            Assert.Empty(f.GetGeoJsonFeatures(Select(RepresentationSelectionType.Equals, "road")));
            // Without a selection, all three features in the blob are returned.
            Assert.Equal(3, f.GetGeoJsonFeatures(new Representation { Type = RepresentationType.Linked, BlobId = "site-shapes-geojson" }).Count);
            // GLB blobs keep their bytes but are not GeoJSON.
            Assert.Null(f.GetGeoJsonFeatures(Rep("building-a", "volumeMesh")));
            Assert.Equal("glTF", Encoding.ASCII.GetString(f.GetBlobBytes("buildings-glb"), 0, 4));
            Assert.Equal(-30, f.Get("urn:adsk-forma-elements:group:pro_example:base-1:1").Children.First(c => c.Urn.Contains("building-a")).Transform[12]);
        }

        [Fact]
        public void ListsProposalsAndFindsNoUnknownOne()
        {
            var client = PushClient();
            // Proposal URNs are reduced to their ids before the membership checks.
            var ids = client.ListAllProposalsAsync("pro_push").Result.Select(p => UrnHandling.IdFromUrn(p.Urn)).ToList();
            Assert.Contains("api-proposal", ids);
            Assert.Contains("push-proposal", ids);
            Assert.Equal("API proposal", client.GetLatestProposal("pro_push", "api-proposal").Properties.Name);
            // An unknown proposal gives null from both the client and the fetcher rather than an
            // exception.
            Assert.Null(client.GetLatestProposal("pro_push", "no-such-proposal"));
            Assert.Null(ProposalTreeFetcher.Fetch(client, "pro_push", "no-such-proposal"));
        }

        [Fact]
        public void PushesAnUploadedElementIntoAProposalAndRejectsAStaleRevision()
        {
            var client = PushClient();
            // The bytes only need to round-trip; they are compared unchanged after the fetch.
            var glb = Encoding.ASCII.GetBytes("glTF pushed bytes");
            var link = client.Integrate.GetUploadLinkAsync("pro_push").Result;
            // The upload is a plain PUT of the bytes to the link URL, with no Forma authentication
            // on this HttpClient.
            using (var http = new HttpClient())
                Assert.True(http.PutAsync(link.Url, new ByteArrayContent(glb)).Result.IsSuccessStatusCode);
            var create = new CreateElementV2Input
            {
                Properties = new Forma.Integrate.Properties { Category = "building", ElementProvider = "Rhino" },
                Representations = new Dictionary<string, Linked> { ["volumeMesh"] = new Linked { Type = LinkedType.Reference, BlobId = link.BlobId, Selection = new Selection { Type = SelectionType.Glb, Value = "node-1" } } },
            };
            create.Properties.AdditionalProperties["sourceObjectId"] = "obj-1";
            var created = client.Integrate.CreateElementV2Async("pro_push", create).Result.Urn;
            // The update replaces the category and the selection, and the fetch must show the
            // updated values, not the created ones.
            var updated = client.Integrate.UpdateElementV2Async(created, "pro_push", new UpdateElementV2Input
            {
                Properties = new Properties2 { Category = "generic" },
                Representations = new Dictionary<string, Anonymous2> { ["volumeMesh"] = new Anonymous2 { Type = Forma.Integrate.Type.Reference, BlobId = link.BlobId, Selection = new Selection2 { Type = Selection2Type.Glb, Value = "node-2" } } },
            }).Result.Urn;

            var latest = client.GetLatestProposal("pro_push", "api-proposal");
            var parsed = UrnHandling.ParseElementUrn(latest.Urn);
            Children3 Child(string key) => latest.Children.First(c => c.Key == key);
            // The new revision keeps the latest terrain and base children by key and adds the
            // updated element under the key "pushed".
            var body = new Body2
            {
                Name = latest.Properties.Name,
                Terrain = new Terrain2 { Urn = Child("terrain").Urn, Key = "terrain" },
                Base = new Base2 { Urn = Child("base").Urn, Key = "base" },
                Children = { new Children2 { Urn = updated, Key = "pushed" } },
            };
            var next = client.Proposal.PutProposalAsync(parsed.Id, parsed.Revision, "pro_push", body).Result.Urn;

            var f = ProposalTreeFetcher.Fetch(client, "pro_push", "api-proposal");
            // After the put, the fetched tree's root is the new revision's URN.
            Assert.Equal(next, f.RootUrn);
            var element = f.Get(updated);
            Assert.Equal(("generic", "obj-1"), (element.Properties.Category, element.Properties.AdditionalProperties["sourceObjectId"].ToString()));
            var rep = element.Representations["volumeMesh"];
            // The selection sent as Glb is read back as an Equals selection on the same node.
            Assert.Equal((RepresentationType.Linked, RepresentationSelectionType.Equals, "node-2"), (rep.Type, rep.Selection.Type, rep.Selection.Value));
            Assert.Equal(glb, f.GetBlobBytes(link.BlobId));
            Assert.False(f.AnyElementBlockedByLicense);
            // Putting again against the same, now stale, revision is refused with 412.
            Assert.Equal(412, Status(() => client.Proposal.PutProposalAsync(parsed.Id, parsed.Revision, "pro_push", body).Wait()));
        }

        [Fact]
        public void RegionAndTokenDecideAccess()
        {
            string token = SignIn.Tokens().Access;
            // The region is given in mixed case and still reaches the EU project.
            var eu = new FormaClient(new SignIn.Token(token)).WithAuth().WithRegion("HTTPS://App.AutodeskForma.EU");
            Assert.Equal("Example site", eu.Site.GetSiteAsync("pro_example").Result.Name);
            // The same host with a trailing slash is refused with 403, and so is a null region.
            Assert.Equal(403, Status(() => eu.WithRegion(Eu + "/").Site.GetSiteAsync("pro_example").Wait()));
            Assert.Equal(403, Status(() => eu.WithRegion(null).ListAllProposalsAsync("pro_example").Wait()));
            // The eu client still works after both refusals, so WithRegion leaves the client it is
            // called on unchanged.
            Assert.Equal("Example site", eu.Site.GetSiteAsync("pro_example").Result.Name);
            // A token the service never issued gives 401, as does leaving out WithAuth.
            Assert.Equal(401, Status(() => new FormaClient(new SignIn.Token("not-issued")).WithAuth().WithRegion(Eu).Site.GetSiteAsync("pro_example").Wait()));
            Assert.Equal(401, Status(() => new FormaClient(new SignIn.Token(token)).WithRegion(Eu).Site.GetSiteAsync("pro_example").Wait()));
        }

        [Fact]
        public void GetsTheTerrainTextureAsJpeg()
        {
            var token = new SignIn.Token(SignIn.Tokens().Access);
            var bbox = new List<List<double>> { new() { 596900, 6642900 }, new() { 597100, 6643100 } };
            // A valid request returns a JPEG, and its first three bytes are compared with a fixed
            // signature.
            var jpeg = TerrainTextureClient.GetImageBytesAsync(Eu, "25832", bbox, "pro_example", true, token).Result;
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, jpeg.Take(3));
            // A request to the other host with false as the fifth argument gives null rather than
            // throwing.
            Assert.Null(TerrainTextureClient.GetImageBytesAsync("https://app.autodeskforma.com", "25832", bbox, "pro_example", false, token).Result);
            // Missing inputs return before the token is asked for.
            Assert.Null(TerrainTextureClient.GetImageBytesAsync(null, "25832", bbox, "pro_example", true, null).Result);
            Assert.Null(TerrainTextureClient.GetImageBytesAsync(Eu, "", bbox, "pro_example", true, null).Result);
            Assert.Null(TerrainTextureClient.GetImageBytesAsync(Eu, "25832", null, "pro_example", true, null).Result);
        }

        [Fact]
        public void ChecksTheAddInVersion()
        {
            Assert.Equal("MUST_UPDATE", AddInServiceClient.CheckVersionAsync("rhino", new Version(0, 8, 0)).Result.Status);
            var current = AddInServiceClient.CheckVersionAsync("rhino", new Version(99, 0, 0, 7)).Result;
            Assert.Equal("UP_TO_DATE", current.Status);
            Assert.NotEmpty(current.LatestVersion);
            // An unknown add-in name gives null instead of a status.
            Assert.Null(AddInServiceClient.CheckVersionAsync("no-such-addin", new Version(1, 0, 0)).Result);
        }
    }
}
