/*
 * Groups the per-service API clients behind one shared HttpClient. Its handler adds a bearer
 * token, a region header and an optional timeout to each request. The With methods return light
 * copies that share every client and the AsyncLocal slot but carry their own CallOptions. Reading
 * a service property writes that copy's options into the AsyncLocal, and the handler reads them
 * when the request is sent. So options apply to requests made after the property read in the same
 * async flow, until another copy's property read overwrites them. The class also pages through
 * proposal listings with a cursor.
 */
using Forma.Elements;
using Forma.Geometry;
using Forma.Integrate;
using Forma.Library;
using Forma.Proposal;
using Forma.Site;
using Forma.SunAnalysis;
using Forma.Terrain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Forma
{
    public class FormaClient
    {
        /// <summary>
        /// Defaults send no token, the US region header and no added timeout.
        /// </summary>
        private record struct CallOptions(bool WithAuth = false, string? Region = null, int Timeout = 0)
        {
            public bool   WithAuth { get; set; } = WithAuth;
            public string? Region   { get; set; } = Region;
            public int    Timeout  { get; set; } = Timeout;
        }

        /// <summary>
        /// Together with ProposalPageSize this caps a listing at 5 pages of 100, so at most 500
        /// proposals come back.
        /// </summary>
        const int MaxProposalPages = 5;
        const int ProposalPageSize = 100;

        readonly HttpClient _httpClient;
        /// <summary>
        /// Shared by every copy made through the With methods, so the latest Stamp in an async flow
        /// decides what the handler sees.
        /// </summary>
        readonly AsyncLocal<CallOptions> _options;
        readonly CallOptions _callOptions;

        readonly GeometryClient _geometry;
        readonly LibraryClient _library;
        readonly ElementsClient _elements;
        readonly IntegrateClient _integrate;
        readonly SiteClient _site;
        readonly ProposalClient _proposal;
        readonly SunAnalysisClient _sunAnalysis;
        readonly TerrainClient _terrain;

        public FormaClient(IAccessToken auth)
        {
            _options = new ();
            // The handler holds the same AsyncLocal instance, which is how options reach each
            // request without extra parameters.
            _httpClient = new HttpClient(new AuthRegionHandler(auth, _options));
            _callOptions = new ();
            _geometry = new(_httpClient);
            _library = new(_httpClient);
            _elements = new(_httpClient);
            _integrate = new(_httpClient);
            _site = new(_httpClient);
            _proposal = new(_httpClient);
            _sunAnalysis = new(_httpClient);
            _terrain = new(_httpClient);
        }

        /// <summary>
        /// Copies share the HttpClient, the AsyncLocal and all service clients; only the
        /// CallOptions differ, so no new HttpClient is created.
        /// </summary>
        private FormaClient(FormaClient source, CallOptions callOptions)
        {
            _options = source._options;
            _httpClient = source._httpClient;
            _callOptions = callOptions;
            _geometry = source._geometry;
            _library = source._library;
            _elements = source._elements;
            _integrate = source._integrate;
            _site = source._site;
            _proposal = source._proposal;
            _sunAnalysis = source._sunAnalysis;
            _terrain = source._terrain;
        }

        /// <summary>
        /// The with expression copies the struct, so the source client keeps its options and calls
        /// can be chained, e.g. WithAuth().WithTimeout(30).
        /// </summary>
        public FormaClient WithAuth() => new(this, _callOptions with { WithAuth = true });
        public FormaClient WithRegion(string region)
        {
            // Matching is on the whole lowercased address. A differently cased EU address still
            // becomes EMEA. A trailing slash, any other host, or null all fall to US.
            string regionForInternalHandling = region?.ToLowerInvariant() switch
            {
                "https://app.autodeskforma.eu"        => "EMEA",
                "https://forma.aus.autodesk.com"      => "AUS",
                _                                     => "US"
            };
            return new FormaClient(this, _callOptions with { Region = regionForInternalHandling });
        }
        /// <summary>
        /// Zero or a negative number means no added timeout, because the handler only sets one when
        /// Timeout &gt; 0.
        /// </summary>
        public FormaClient WithTimeout(int seconds) => new(this, _callOptions with { Timeout = seconds });

        /// <summary>
        /// Each getter stamps this copy's options first, so the next request made through the
        /// returned client uses them.
        /// </summary>
        public GeometryClient Geometry { get { Stamp(); return _geometry; } }
        public LibraryClient Library { get { Stamp(); return _library; } }
        public ElementsClient Elements { get { Stamp(); return _elements; } }
        public IntegrateClient Integrate { get { Stamp(); return _integrate; } }
        public SiteClient Site { get { Stamp(); return _site; } }
        public ProposalClient Proposal { get { Stamp(); return _proposal; } }
        public SunAnalysisClient SunAnalysis { get { Stamp(); return _sunAnalysis; } }
        public TerrainClient Terrain { get { Stamp(); return _terrain; } }

        private void Stamp()
        {
            // A value set here flows into async calls started afterwards in this flow. It does not
            // flow back to the caller of an async method that sets it.
            _options.Value = _callOptions;
        }

        /// <summary>
        /// Collects pages until one of these happens: the stop id is seen, the next URL gives no
        /// cursor or repeats the current one, or MaxProposalPages pages have been read. The page
        /// holding stopAtProposalId is kept whole, so proposals after it on that page are returned
        /// as well.
        /// </summary>
        public async Task<List<Results>> ListAllProposalsAsync(string siteId, string? stopAtProposalId = null)
        {
            List<Results> all = [];
            string? cursor = null;
            int page = 0;
            while (page < MaxProposalPages)
            {
                // Goes through the Proposal property, so this copy's options are stamped before
                // every page request.
                Response2 response = await Proposal.ListProposalsAsync(siteId, ProposalPageSize, cursor).ConfigureAwait(false);
                all.AddRange(response.Results);
                if (stopAtProposalId != null && response.Results.Any(p => FormaTypes.UrnHandling.IdFromUrn(p.Urn) == stopAtProposalId))
                    break;

                string? nextCursor = CursorFromNextUrl(response.Pagination?.NextUrl);
                // A repeated cursor would fetch the same page again, so it ends the loop.
                if (nextCursor == null || nextCursor == cursor)
                    break;
                cursor = nextCursor;
                page++;
            }
            return all;
        }

        /// <summary>
        /// Blocks on the async listing and returns the first proposal whose id matches. It returns
        /// null when that id is not in the pages read.
        /// </summary>
        public Results? GetLatestProposal (string siteId, string proposalId) => ListAllProposalsAsync(siteId, proposalId).GetAwaiter().GetResult().Where(p => FormaTypes.UrnHandling.IdFromUrn(p.Urn) == proposalId).FirstOrDefault();

        private static string? CursorFromNextUrl(string? nextUrl)
        {
            if (!Uri.TryCreate(nextUrl, UriKind.Absolute, out Uri? uri))
                return null;
            // Takes the first query pair named cursorState and splits it at the first '=' only, so
            // values that contain '=' stay whole. For example, ?limit=100&cursorState=ab%3D gives
            // ab=. A pair with no '=' is skipped.
            string[]? pair = uri.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2)).FirstOrDefault(p => p.Length == 2 && p[0] == "cursorState");
            return pair != null ? Uri.UnescapeDataString(pair[1]) : null;
        }

        private class AuthRegionHandler(IAccessToken auth, AsyncLocal<CallOptions> options) : HttpClientHandler
        {
            readonly IAccessToken _auth = auth;
            readonly AsyncLocal<CallOptions> _options = options;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var opts = _options.Value;
                if (opts.WithAuth)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.GetAccessToken());
                // Every request gets this header, with US when no region was chosen.
                request.Headers.Add("X-Ads-Region", opts.Region ?? "US");
                // Linked, so either the caller's token or the timeout can cancel the send.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (opts.Timeout > 0)
                    cts.CancelAfter(TimeSpan.FromSeconds(opts.Timeout));
                try
                {
                    Task<HttpResponseMessage> task = base.SendAsync(request, cts.Token);
                    // The linked source must live until the send finishes, so it is disposed in a
                    // continuation. The catch covers a synchronous throw from base.SendAsync.
                    task.ContinueWith(_ => cts.Dispose());
                    return task;
                }
                catch
                {
                    cts.Dispose();
                    throw;
                }
            }
        }
    }
}
