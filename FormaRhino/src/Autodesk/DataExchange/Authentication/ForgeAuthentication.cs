using Autodesk.DataExchange.Core.Interface;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Autodesk.DataExchange.Authentication
{
    /// <summary>
    /// Handles auth flow
    /// </summary>
    internal abstract class ForgeAuthentication
    {
        internal static Action LoginFailed;
        internal static Action<string> LoggedIn;
        /// <summary>
        /// Shared by every instance; created once in SetUpClient and reused for all token and
        /// profile requests.
        /// </summary>
        internal static HttpClient _client;
        internal protected CancellationToken cancellationToken;
        protected UserInfo _userInfo;
        protected string _forgeAuthUrl;
        protected string _token;
        protected DateTime _expiry;
        protected string _refreshToken;
        protected string _clientID;
        protected string _scope;
        protected ILogger _logger;

        /// <summary>
        /// Refresh token
        /// </summary>
        protected abstract void RefreshToken();


        /// <summary>
        /// Creates the shared client on first use only, but always replaces the cancellation token,
        /// so each call gets a fresh 60-second budget for the requests that follow.
        /// </summary>
        internal void SetUpClient()
        {
            if (_client is null)
            {
                _client = new HttpClient();
                _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }
            // The source is not kept or disposed; the token simply cancels itself 60000 ms after
            // this call.
            var source = new CancellationTokenSource(60000);
            cancellationToken = source.Token;
        }

        /// <summary>
        /// Refresh token async
        /// </summary>
        protected abstract Task RefreshTokenAsync();

        /// <summary>
        /// Start async auth
        /// </summary>
        protected abstract Task StartAuthAsync();

        /// <summary>
        /// Returns token async. Will prompt login if token is not existed or expired
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetTokenAsync(bool forceRefresh = false)
        {
            // forceRefresh skips the cache even when the token is still valid.
            if (!string.IsNullOrEmpty(_token) && !IsExpired() && !forceRefresh)
            {
                return _token;
            }
            if (!string.IsNullOrEmpty(_refreshToken))
            {
                // The refresh logs its errors rather than throwing, so a failed request returns the
                // old token; a refresh that leaves no token (e.g. the server rejected the refresh
                // token) goes on to the sign-in below.
                await RefreshTokenAsync();
                if (!string.IsNullOrEmpty(_token))
                    return _token;
            }
            await StartAuthAsync();
            return _token;
        }

        /// <summary>
        /// Returns token synchronously. Will prompt login if token is not existed or expired. 
        /// NOTE: This method should be avoided, because it can have thread context issues. use <see cref="GetTokenAsync"/> instead. 
        /// If your operation is blocking, then please wrap the GetTokenAsync in a Task.Run to avoid thread-context deadlock.
        /// </summary>
        /// <returns></returns>
        public string GetToken(bool isForceRefresh = false)
        {
            if (!string.IsNullOrEmpty(_token) && !IsExpired() && !isForceRefresh)
            {
                return _token;
            }
            if (!string.IsNullOrEmpty(_refreshToken))
            {
                RefreshToken();
                if (!string.IsNullOrEmpty(_token))
                    return _token;
            }
            // Blocks the calling thread until the browser sign-in finishes or the 60-second token
            // cancels it.
            StartAuthAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            return _token;
        }

        public async Task<UserInfo> GetUserInfoAsync()
        {
            // Fetched first even when a profile is cached, so an expired token is renewed or a
            // sign-in prompted before the cache is used.
            var token = GetToken();
            if (_userInfo != null)
            {
                // Raised on the cached path too, so listeners hear of the sign-in on every call.
                LoggedIn?.Invoke(_userInfo?.EmailId);
                return _userInfo;
            }
            SetUpClient();
            string url = "https://api.userprofile.autodesk.com/userinfo";

            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                // A blank token sends the request without an Authorization header.
                if (!string.IsNullOrWhiteSpace(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                HttpResponseMessage httpResponse = await _client.SendAsync(request, cancellationToken);
                // An error status (e.g. a rejected token) throws instead of caching its body as
                // the profile.
                httpResponse.EnsureSuccessStatusCode();
                Stream stream = await httpResponse.Content.ReadAsStreamAsync();
                StreamReader reader = new StreamReader(stream);
                using (reader)
                {
                    string responseBody = await reader.ReadToEndAsync().ConfigureAwait(false);
                    // Cached until ResetToken clears it; later calls return this object without a
                    // request.
                    _userInfo = JsonConvert.DeserializeObject<UserInfo>(responseBody);
                }

                LoggedIn?.Invoke(_userInfo?.EmailId);
                return _userInfo;
            }
            catch (WebException exception)
            {
                _logger?.Error(exception, null);
                if (exception.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = exception.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            await reader.ReadToEndAsync().ConfigureAwait(false);
                        }
                    }
                }
                // Rethrown after logging and draining the error body, so callers still see the
                // failure.
                throw;
            }
        }

        public UserInfo GetUserInfo()
        {
            return GetUserInfoAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Expired once the stored time is now or earlier; a never-set _expiry (DateTime.MinValue)
        /// counts as expired.
        /// </summary>
        bool IsExpired()
        {
            return DateTime.Compare(_expiry, DateTime.Now) <= 0;
        }

        /// <summary>
        /// Clears the token, refresh token and cached profile so the next GetToken starts a new
        /// sign-in; _expiry is left as is.
        /// </summary>
        public void ResetToken()
        {
            _token = null;
            _userInfo = null;
            _refreshToken = null;
        }
    }
}
