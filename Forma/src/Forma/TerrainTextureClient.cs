/*
 * Fetches a terrain texture image in two steps. First, an authorized request to the data region
 * returns JSON holding a link. Then the image bytes are downloaded from that link with no
 * Authorization header. A missing region, SRID or bbox, any non-success response, or an empty link
 * all give null instead of throwing.
 */
using FormaTypes;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Forma
{
    public static class TerrainTextureClient
    {
        static readonly HttpClient Http = new HttpClient();
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static async Task<byte [] > GetImageBytesAsync (string dataRegion, string srid, List<List<double>> bbox, string authcontext, bool isSatellite, IAccessToken accessToken)
        {
            // Rejects null or empty dataRegion and srid, and a null bbox.
            if (dataRegion is not {Length: > 0 } || srid is not { Length: > 0 } || bbox is null)
                return null;

            // isSatellite picks the satellite image; otherwise the map image is requested.
            string textureLink = await GetTextureLinkAsync(dataRegion, isSatellite ? "satellite" : "map", srid, bbox, authcontext, accessToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(textureLink))
                return null;

            HttpResponseMessage response = await Http.GetAsync(textureLink).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only Link is read from the reply, and JsonOptions makes the property name match
        /// case-insensitively.
        /// </summary>
        private class TextureLink { public string Link { get; set; } }

        private static async Task<string> GetTextureLinkAsync(string dataRegion, string type, string srid, List<List<double>> bbox, string authcontext, IAccessToken accessToken)
        {
            // The bbox travels as JSON, e.g. [[0,0],[10,10]], and is then percent-escaped so
            // brackets and commas survive in the query.
            string jsonBbox = JsonSerializer.Serialize(bbox);
            // dataRegion is the base of the address, so it must be an absolute URL including its
            // scheme.
            string url = $"{dataRegion}/terraintexture/{type}.jpeg?srid={System.Uri.EscapeDataString(srid)}&bbox={System.Uri.EscapeDataString(jsonBbox)}&authcontext={System.Uri.EscapeDataString(authcontext)}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.GetAccessToken());
            HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            TextureLink link = JsonSerializer.Deserialize<TextureLink>(content, JsonOptions);
            // A literal null body deserializes to null, which also gives null here.
            return link?.Link;
        }
    }
}
