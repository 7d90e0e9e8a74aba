/*
 * Signs a user in through the browser with the OAuth authorization-code flow plus PKCE, and renews
 * tokens with the refresh grant. StartAuthAsync starts a local listener on the callback address,
 * opens the authorize page, waits up to 60 seconds for the redirect, checks its state value, and
 * passes the code to PerformCodeExchange. The code exchange and both refresh methods post to the
 * same token endpoint. They store the access token, refresh token and expiry in the base-class
 * fields that GetToken and GetTokenAsync read. Each call to SetUpClient or StartAuthAsync replaces
 * the shared cancellation token with a new 60-second one.
 */
using Autodesk.DataExchange.Core.Interface;
using IdentityModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Autodesk.DataExchange.Authentication
{
    internal class ThreeLeggedWithPKCE : ForgeAuthentication
    {
        /// <summary>
        /// Used in three places that must agree: as the listener prefix, as redirect_uri on the
        /// authorize page, and as redirect_uri in the code exchange. HttpListener also requires a
        /// prefix to end with a slash.
        /// </summary>
        private readonly string callbackUrl;
        /// <summary>
        /// Made anew by each browser sign-in and kept for its code exchange.
        /// </summary>
        private static string codeVerifier;
        /// <summary>
        /// Base64url SHA-256 digest of codeVerifier, sent on the authorize page; the server later
        /// checks the verifier against it.
        /// </summary>
        private static string code_challenge;

        internal ThreeLeggedWithPKCE(AuthOptions authOptions)
        {
            _logger = authOptions.Logger;
            _clientID = authOptions.ClientId;
            callbackUrl = authOptions.CallBack;
            _scope = authOptions.Scope;
            _forgeAuthUrl = authOptions.AuthBaseUrl;
        }


        /// <summary>
        /// Refresh token when it is expired
        /// </summary>
        protected override void RefreshToken()
        {
            // Gives the request a fresh 60-second cancellation token; if the server is slower than
            // that, the post is cancelled and the exception is logged below.
            SetUpClient();
            var url = _forgeAuthUrl + "/authentication/v2/token";
            var postBody = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", _clientID },
                    { "refresh_token", _refreshToken },
                    { "scope", _scope },
                    { "grant_type", "refresh_token" }
                });
            try
            {
                HttpResponseMessage httpResponse = _client.PostAsync(url, postBody, cancellationToken).GetAwaiter().GetResult();
                Stream stream = httpResponse.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The HTTP status is not checked, so an error body is parsed too. TryGetValue
                    // sets a missing key's out value to null, so a reply without access_token
                    // clears _token and _refreshToken, and the base class then goes on to browser
                    // sign-in.
                    var resMsg = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                    resMsg.TryGetValue("access_token", out _token);
                    resMsg.TryGetValue("refresh_token", out _refreshToken);
                    resMsg.TryGetValue("expires_in", out string expires_in);
                    // Expiry is set at half the stated lifetime: a reply of 3600 seconds makes the
                    // token count as expired after 1800 seconds. A missing expires_in makes
                    // int.Parse throw, and the general catch below logs it.
                    _expiry = DateTime.Now.AddSeconds(int.Parse(expires_in) * 0.5);
                }
            }
            catch (WebException exception)
            {
                if (exception.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = exception.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            reader.ReadToEndAsync().GetAwaiter().GetResult();
                        }
                    }
                }
                _logger?.Error(exception, null);
            }
            catch (Exception exception)
            {
                // Any other failure, including cancellation or an unparsable reply, is logged and
                // not rethrown, so callers see only whatever the token fields were left holding.
                _logger?.Error(exception, null);
            }
        }

        /// <summary>
        /// Same request and field updates as RefreshToken, awaited instead of blocking;
        /// GetTokenAsync calls this one and GetToken the blocking one.
        /// </summary>
        protected override async Task RefreshTokenAsync()
        {
            SetUpClient();
            string url = _forgeAuthUrl + "/authentication/v2/token";
            FormUrlEncodedContent postBody = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", _clientID },
                    { "refresh_token", _refreshToken },
                    { "scope", _scope },
                    { "grant_type", "refresh_token" }
                });
            try
            {
                HttpResponseMessage httpResponse = await _client.PostAsync(url, postBody, cancellationToken);
                Stream stream = await httpResponse.Content.ReadAsStreamAsync();
                StreamReader reader = new StreamReader(stream);
                using (reader)
                {
                    var resMsg = JsonConvert.DeserializeObject<Dictionary<string, string>>(await reader.ReadToEndAsync().ConfigureAwait(false));
                    resMsg.TryGetValue("access_token", out _token);
                    resMsg.TryGetValue("refresh_token", out _refreshToken);
                    resMsg.TryGetValue("expires_in", out string expires_in);
                    _expiry = DateTime.Now.AddSeconds(int.Parse(expires_in) * 0.5);
                }
            }
            catch (WebException exception)
            {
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
                _logger?.Error(exception, null);
            }
            catch (Exception exception)
            {
                _logger?.Error(exception, null);
            }
        }

        protected override async Task StartAuthAsync()
        {
            // Sets its own 60-second limit for the browser wait, replacing whatever token
            // SetUpClient last made.
            var source = new CancellationTokenSource(60000);
            cancellationToken = source.Token;

            HttpListener httpListener = null;
            try
            {
                var redirectURI = callbackUrl;
                // The listener starts before the browser opens, so the redirect cannot arrive
                // while nothing is listening.
                httpListener = new HttpListener();
                httpListener.Prefixes.Add(redirectURI);
                // Start listening
                httpListener.Start();

                // Created for each sign-in, so the challenge sent here matches the verifier sent in
                // this sign-in's code exchange and no other.
                codeVerifier = CryptoRandom.CreateUniqueId();
                // S256 challenge: the verifier's UTF-8 bytes are hashed with SHA-256 and
                // base64url-encoded, as the code_challenge_method sent below declares.
                using (var sha256 = SHA256.Create())
                {
                    var codeVerifierBytes = Encoding.UTF8.GetBytes(codeVerifier);
                    var codeChallengeBytes = sha256.ComputeHash(codeVerifierBytes);
                    code_challenge = Base64Url.Encode(codeChallengeBytes);
                }

                var url = _forgeAuthUrl + "/authentication/v2/authorize";
                // nonce and state are fresh random values for each sign-in; only state is checked
                // here, against the value echoed back on the callback.
                var nonce = CryptoRandom.CreateUniqueId();
                var state = CryptoRandom.CreateUniqueId();
                var code_challenge_method = "S256";
                // UseShellExecute true has the OS open the URL in the default browser. Only
                // redirect_uri is escaped; client id, scope and the random values are inserted as
                // they are.
                Process.Start(new ProcessStartInfo($"{url}?response_type=code&client_id={_clientID}&redirect_uri={Uri.EscapeDataString(redirectURI)}&nonce={nonce}&scope={_scope}&state={state}&code_challenge={code_challenge}&code_challenge_method={code_challenge_method}") { UseShellExecute = true });

                // Awaiting a response from the callback URL
                var contextTask = httpListener.GetContextAsync();
                // A delay of -1 never ends by itself, so this task finishes only when the
                // 60-second token cancels. That makes it the timeout in the race with the
                // callback.
                var timeoutTask = Task.Delay(-1, cancellationToken); // Indefinite wait until code is called back
                await Task.WhenAny(contextTask, timeoutTask).ConfigureAwait(false);

                //Will break the flow if Login Cancellation request completes first
                cancellationToken.ThrowIfCancellationRequested();

                var context = await contextTask; 
                var response = context.Response;
                // Page shown in the browser after the redirect; its meta tag sends the browser on
                // to another page after 10 seconds.
                var responseString = "<html>\n" +
                "  <head><meta http-equiv=\"refresh\" content=\"10;url=https://vendor.example\"></head>\n" +
                "  <body style=\"background:black; color: #EEEEEE; font-family: Artifakt Element; word-wrap: break-word\">\n" +
                "    <div style=\"display: flex; flex-direction: column; justify-content: center; align-items: center; text-align: center\">\n" +
                "      <div style=\"margin: auto; position: absolute; top: 50%;\">\n" +
                "        <p style=\"color: #EEEEEE; font-size: 13px; font-weight: 700; line-height: 14px\">\n" +
                "You're connected to Autodesk Forma.\n" +
                "        </p>\n" +
                "        <p style=\"color: #EEEEEE; font-size: 24px; font-weight: 400; line-height: 18px\">\n" +
                "Please \n" +
                "<a href=\"javascript:window.open('','_self').close();\">close</a>\n" +
                "this page and return to the Rhino App.\n" +
                "        </p>\n" +
                "      </div>\n" +
                "    </div>\n" +
                "  </body>\n" +
                "</html>";
                // Set before the write starts, because the headers that carry the length go out
                // with the first bytes.
                var buffer = Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                var responseOutput = response.OutputStream;
                var listener = httpListener;
                // Not awaited; the page is written and the listener stopped and closed in the
                // background while the query string is checked.
                responseOutput.WriteAsync(buffer, 0, buffer.Length).ContinueWith((task) =>
                {
                    responseOutput.Close();
                    listener.Stop();
                    listener.Close();
                    Console.WriteLine("HTTP server stopped.");
                });
                // The write continuation owns the listener from here on.
                httpListener = null;
                // Error, missing code or state, or a state mismatch all end the sign-in as failed,
                // leaving the token unset.
                if (context.Request.QueryString.Get("error") != null)
                {
                    LoginFailed?.Invoke();
                    return;
                }
                if (context.Request.QueryString.Get("code") == null
                    || context.Request.QueryString.Get("state") == null)
                {
                    LoginFailed?.Invoke();
                    return;
                }


                var code = context.Request.QueryString.Get("code");
                // The echoed state must equal the one sent for this sign-in, which ties the
                // callback to this request.
                if (context.Request.QueryString.Get("state") != state)
                {
                    LoginFailed?.Invoke();
                    return;
                }
                // Passes the verifier made above, so the server can hash it and match it with the
                // challenge sent on the authorize page.
                await PerformCodeExchange(code, codeVerifier, redirectURI).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // Reached when the 60-second wait is cancelled before any callback; the listener
                // is still open then and is closed in finally.
                LoginFailed?.Invoke();
                throw new Exception("The log-in operation timed out. Please try to log-in again in the browser.");
            }
            catch (Exception exception)
            {
                // Other failures, such as a rejected listener prefix or a failed code exchange,
                // are logged and rethrown.
                _logger?.Error(exception, null);
                throw exception;
            }
            finally
            {
                // Stops the listener on every exit path unless it was handed to the write
                // continuation.
                if (httpListener?.IsListening ?? false)
                {
                    httpListener.Stop();
                    httpListener.Close();
                    httpListener = null;
                }
            }

        }

        /// <summary>
        /// Trades the callback code and its verifier for tokens at the token endpoint; redirect_uri
        /// must equal the one sent to the authorize page.
        /// </summary>
        private async Task PerformCodeExchange(string code, string code_verifier, string redirectURI)
        {
            // Gives the exchange its own fresh 60-second token, separate from the browser wait.
            SetUpClient();
            var url = _forgeAuthUrl + "/authentication/v2/token";
            var postBody = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "code", code },
                { "redirect_uri", redirectURI },
                { "client_id", _clientID },
                { "code_verifier", code_verifier  },
                { "scope", _scope },
                { "grant_type", "authorization_code" }
            });
            try
            {
                HttpResponseMessage httpResponse = await _client.PostAsync(url, postBody, cancellationToken);
                Stream stream = await httpResponse.Content.ReadAsStreamAsync();
                StreamReader reader = new StreamReader(stream);
                using (reader)
                {
                    var resMsg = JsonConvert.DeserializeObject<Dictionary<string, string>>(await reader.ReadToEndAsync().ConfigureAwait(false));
                    resMsg.TryGetValue("access_token", out _token);
                    resMsg.TryGetValue("refresh_token", out _refreshToken);
                    resMsg.TryGetValue("expires_in", out string expires_in);
                    // Same half-lifetime expiry as the refresh methods: expires_in 3600 gives 1800
                    // seconds.
                    _expiry = DateTime.Now.AddSeconds(int.Parse(expires_in) * 0.5);
                    // Passes the cached profile's email, which is null until GetUserInfoAsync has
                    // fetched a profile.
                    LoggedIn?.Invoke(_userInfo?.EmailId);
                }
            }catch (WebException exception)
            {
                // Only WebException is logged and not rethrown; other exceptions, such as
                // int.Parse throwing on a missing expires_in, reach StartAuthAsync's general
                // catch.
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
            }
        }

    }
}
