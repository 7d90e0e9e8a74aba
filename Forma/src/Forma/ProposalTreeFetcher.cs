using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Forma.Elements;
using Forma.GeoJson;

namespace Forma
{
    /// <summary>
    /// Fetches a Forma proposal's element tree from the API,
    /// including top-up fetches for any URNs missing from the nested children payload,
    /// and binary representation blobs (terrainShape, volumeMesh, horizontalAlignment).
    /// </summary>
    public class ProposalTreeFetcher
    {
        private const string VolumeMeshRepresentationKey = "volumeMesh";
        private const string TerrainShapeRepresentationKey = "terrainShape";
        private const string HorizontalAlignmentRepresentationKey = "horizontalAlignment";

        public string RootUrn { get; }
        public IReadOnlyDictionary<string, FormaElement> ElementsByUrn => _elementsByUrn;

        private readonly Dictionary<string, FormaElement> _elementsByUrn;
        private readonly Dictionary<string, byte[]> _blobBytesById = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, FeatureCollection> _geoJsonByBlobId = new Dictionary<string, FeatureCollection>();

        private class BlobsBatchMetadata
        {
            public Dictionary<string, BlobsBatchMetadataEntry> Results { get; set; }
        }

        private class BlobsBatchMetadataEntry
        {
            public string ResponseFieldName { get; set; }
        }

        private ProposalTreeFetcher(string rootUrn, Dictionary<string, FormaElement> elements)
        {
            RootUrn = rootUrn;
            _elementsByUrn = elements;
        }

        /// <summary>
        /// Fetches a Forma proposal's element tree from the API,
        /// including top-up fetches for any URNs missing from the nested children payload,
        /// and binary representation blobs (terrainShape, volumeMesh, horizontalAlignment).
        /// </summary>
        /// <param name="client">A FormaClient instance</param>
        /// <param name="siteId">The Site ID</param>
        /// <param name="proposalId">The Proposal ID</param>
        /// <returns>A ProposalTreeFetcher holding the root URN and the fetched elements and blobs,
        /// or null if the latest proposal could not be found</returns>
        public static ProposalTreeFetcher Fetch(FormaClient client, string siteId, string proposalId)
        {
            var latest = client.GetLatestProposal(siteId, proposalId);
            if (latest == null) return null;
            
            var rootResponse = client.Elements.GetElementAsync(
                    latest.Urn,
                    siteId,
                    true)
                .GetAwaiter().GetResult();

            var elementsByUrn =
                new Dictionary<string, FormaElement>(rootResponse.Elements);

            var fetcher = new ProposalTreeFetcher(latest.Urn, elementsByUrn);
            fetcher.TopUpMissingChildren(client, siteId);
            fetcher.FetchRepresentationBlobs(client, siteId);
            return fetcher;
        }
        
        private void TopUpMissingChildren(
            FormaClient client,
            string siteId)
        {
            // Only one level is topped up: children of the newly fetched elements are not checked
            // again, so deeper missing URNs stay missing.
            var missing =
                _elementsByUrn.Values
                    .SelectMany(e => e.Children ?? Enumerable.Empty<Child>())
                    .Select(c => c.Urn)
                    .Where(urn => !_elementsByUrn.ContainsKey(urn))
                    .Distinct()
                    .ToList();

            if (missing.Count == 0)
                return;

            var fetchedResponse =
                client.Elements.GetElementsBatchAsync(
                        siteId,
                        new GetElementsBatchRequestBody
                        {
                            Urns = missing
                        }).GetAwaiter().GetResult();

            // Results overwrite by URN, so a returned element replaces any entry already held
            // under the same key.
            foreach (var kv in fetchedResponse.Results)
                _elementsByUrn[kv.Key] = kv.Value;
        }
        
        private void FetchRepresentationBlobs(
            FormaClient client,
            string siteId)
        {
            var blobIds = new HashSet<string>();
            var geoJsonBlobIds = new HashSet<string>();

            foreach (var element in _elementsByUrn.Values)
            {
                if (element.Representations == null)
                    continue;

                // Mesh blobs are kept only as raw bytes; only the GeoJSON representation keys are
                // also parsed below.
                if (element.Representations.TryGetValue(VolumeMeshRepresentationKey, out var mesh) && mesh.BlobId != null)
                    blobIds.Add(mesh.BlobId);

                // terrainShape and horizontalAlignment blobs are GeoJSON
                foreach (var key in new[] { TerrainShapeRepresentationKey, HorizontalAlignmentRepresentationKey })
                {
                    if (element.Representations.TryGetValue(key, out var rep) && rep.BlobId != null)
                    {
                        blobIds.Add(rep.BlobId);
                        geoJsonBlobIds.Add(rep.BlobId);
                    }
                }
            }

            if (blobIds.Count == 0)
                return;

            // Splits the ids into chunks of at most 1000 per request, e.g. 2500 ids give three
            // requests of 1000, 1000 and 500. All chunks are started before any is awaited, so
            // they run at once.
            var responses = blobIds
                .Select((id, i) => (id, i))
                .GroupBy(x => x.i / 1000)
                .Select(g => g.Select(x => x.id).ToList())
                .Select(chunk => client.Elements.GetBlobsBatchAsync(siteId, new GetBlobsBatchRequestBody
                {
                    Items = chunk,
                }))
                .ToArray();

            try
            {
                foreach (var responseTask in Task.WhenAll(responses).GetAwaiter().GetResult())
                {
                    // Each response is disposed after its stream has been read into byte arrays, so
                    // the stored bytes do not depend on the stream.
                    using var response = responseTask;
                    foreach (var kv in ParseBlobsBatchResponse(response.Stream))
                        _blobBytesById[kv.Key] = kv.Value;
                }
            }
            finally
            {
                // When one request or parse fails, the responses not yet read are disposed too.
                foreach (var responseTask in responses.Where(t => t.Status == TaskStatus.RanToCompletion))
                    responseTask.Result.Dispose();
            }

            foreach (var blobId in geoJsonBlobIds)
            {
                // Blobs that the batch response did not return are skipped, and
                // GetFeatureCollection then yields null for them.
                if (!_blobBytesById.TryGetValue(blobId, out var bytes))
                    continue;

                // A blob that fails to decode or parse is left out of the GeoJSON map but keeps
                // its raw bytes.
                try
                {
                    var text = Encoding.UTF8.GetString(bytes);
                    _geoJsonByBlobId[blobId] = GeoJsonParser.Parse(text);
                }
                catch
                {
                    // Ignore representation blob parse failures
                }
            }
        }

        /// <summary>
        /// Unpacks a multipart/mixed batch-blobs response into a blob-id → bytes map.
        /// The response includes a metadata.json part listing each requested item, mapping
        /// its blob id to the name of the multipart field carrying its bytes.
        /// </summary>
        private static Dictionary<string, byte[]> ParseBlobsBatchResponse(Stream multipartStream)
        {
            var map = new Dictionary<string, byte[]>();
            var parser = HttpMultipartParser.MultipartFormDataParser.Parse(multipartStream);

            // Without a metadata part no field can be mapped to a blob id, so nothing is returned
            // even if file parts exist.
            var metadataPart = parser.Files.FirstOrDefault(f => f.Name == "metadata.json");
            if (metadataPart == null)
                return map;

            string metadataJson;
            using (var reader = new StreamReader(metadataPart.Data))
                metadataJson = reader.ReadToEnd();

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var metadata = JsonSerializer.Deserialize<BlobsBatchMetadata>(metadataJson, options);

            if (metadata?.Results == null)
                return map;

            foreach (var kv in metadata.Results)
            {
                var blobId = kv.Key;
                var responseFieldName = kv.Value.ResponseFieldName;

                // Fields listed in metadata but absent from the body are skipped, not reported.
                var filePart = parser.Files.FirstOrDefault(f => f.Name == responseFieldName);
                if (filePart == null)
                    continue;

                using var ms = new MemoryStream();
                filePart.Data.CopyTo(ms);
                map[blobId] = ms.ToArray();
            }

            return map;
        }

        /// <summary>
        /// True when any element other than the root and terrain elements is marked as not exportable.
        /// </summary>
        public bool AnyElementBlockedByLicense =>
            _elementsByUrn.Values.Any(
                element =>
                    element.Urn != RootUrn
                    && element.Properties?.Category != "terrain"
                    && element.Metadata?.Licensing?.Exportable == false
            );
        
        /// <summary>
        /// Gets the root element
        /// </summary>
        public FormaElement Root => Get(RootUrn);
        
        /// <summary>
        /// Gets an element by URN from ElementsByUrn
        /// </summary>
        /// <param name="urn">The element URN</param>
        /// <returns>The element, or null if not found</returns>
        public FormaElement Get(string urn) => urn != null && _elementsByUrn.TryGetValue(urn, out var e) ? e : null;
        
        /// <summary>
        /// Gets the raw bytes of a blob by its ID
        /// </summary>
        /// <param name="blobId">The blob ID to look up</param>
        /// <returns>The blob bytes, or null if not found</returns>
        public byte[] GetBlobBytes(string blobId) =>
            blobId != null && _blobBytesById.TryGetValue(blobId, out var bytes) ? bytes : null;

        /// <summary>
        /// Gets GeoJSON features from a representation that has already been fetched by this fetcher.
        /// Supports EmbeddedJson representations (parsed from inline data) and Blob representations
        /// (matched against the map fetched up-front by the blobs batch endpoint). Returns the parsed
        /// features filtered by the representation's own Selection (equals or startsWith on Feature.Id).
        /// </summary>
        /// <param name="rep">The representation (EmbeddedJson or Blob) parsed from an element's representations dictionary.</param>
        /// <returns>The feature list, or null if this fetcher did not fetch this representation's data.</returns>
        public List<Feature> GetGeoJsonFeatures(Representation rep)
        {
            var fc = GetFeatureCollection(rep);
            if (fc?.Features == null)
                return null;
            // With no Selection, the cached list itself is returned, so changes to it affect later
            // calls.
            if (rep.Selection == null)
                return fc.Features;
            bool exact = rep.Selection.Type == RepresentationSelectionType.Equals;
            return fc.Features
                .Where(f => exact ? f.Id == rep.Selection.Value : (f.Id?.StartsWith(rep.Selection.Value) == true))
                .ToList();
        }

        private FeatureCollection GetFeatureCollection(Representation rep)
        {
            if (rep == null)
                return null;

            if (rep.Type == Forma.Elements.RepresentationType.EmbeddedJson)
            {
                if (rep.Data is not JsonElement el)
                    return null;
                try
                {
                    // Embedded data is parsed again on every call and is not cached; parse errors
                    // give null.
                    return GeoJsonParser.Parse(el.GetRawText());
                }
                catch
                {
                    return null;
                }
            }

            if (rep.BlobId != null && _geoJsonByBlobId.TryGetValue(rep.BlobId, out var fc))
                return fc;

            return null;
        }
    }
}
