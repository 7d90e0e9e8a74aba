/*
 * Gets tokens from the sign-in service's authorization-code flow with PKCE without a browser: the
 * authorize redirect is read instead of followed, and the code in it is exchanged for tokens.
 * Client wraps the access token in a fixed IAccessToken for a region-bound FormaClient. The
 * assembly attribute turns off parallel runs for every test in the assembly, so facts that share
 * the plug-in's state run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Forma;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FormaTests
{
    /// <summary>
    /// Runs the sign-in stand-in's authorization-code flow with PKCE, as the browser and the
    /// plug-in's listener would, and hands the tokens it issues to the code under test.
    /// </summary>
    public static class SignIn
    {
        public const string AuthBase = "https://developer.api.autodesk.com/authentication/v2";
        const string Callback = "http://127.0.0.1:45678/";
        // The plug-in's client id, so that the plug-in can renew a refresh token issued here.
        const string ClientId = "YOUR_FORGE_CLIENT_ID";

        public static (string Access, string Refresh) Tokens(string user = null)
        {
            // Two GUIDs in "n" format give 64 hex characters, within PKCE's 43 to 128 range.
            var verifier = Guid.NewGuid().ToString("n") + Guid.NewGuid().ToString("n");
            string challenge;
            using (var sha = SHA256.Create())
                challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Redirects are not followed, so the Location header that carries the code and state
            // can be read.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var authorize = http.GetAsync($"{AuthBase}/authorize?response_type=code&client_id={ClientId}&redirect_uri={Uri.EscapeDataString(Callback)}&state=s1&code_challenge={challenge}&code_challenge_method=S256" + (user == null ? "" : "&login_hint=" + user)).Result;
            var query = HttpUtility.ParseQueryString(authorize.Headers.Location.Query);
            // The state sent as s1 must come back unchanged.
            Assert.Equal("s1", query["state"]);
            var token = http.PostAsync($"{AuthBase}/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" }, { "code", query["code"] }, { "redirect_uri", Callback },
                { "client_id", ClientId }, { "code_verifier", verifier },
            })).Result;
            var json = JObject.Parse(token.Content.ReadAsStringAsync().Result);
            return ((string)json["access_token"], (string)json["refresh_token"]);
        }

        /// <summary>
        /// Returns the same token on every call and never renews it.
        /// </summary>
        public class Token(string value) : IAccessToken
        {
            public string GetAccessToken() => value;
        }

        public static FormaClient Client(string user = null) =>
            new FormaClient(new Token(Tokens(user).Access)).WithAuth().WithRegion("https://app.autodeskforma.eu");
    }
}
