/*
 * Supplies Forma API access tokens through one static three-legged PKCE login that uses a local
 * loopback callback. Every Authenticator shares that auth object, but each instance keeps its own
 * last retrieved token. That token is returned while calls are suppressed or when the library
 * gives an empty one. After a non-empty token, user info is recorded once, until ResetToken clears
 * the flag.
 */
using Autodesk.DataExchange;
using Autodesk.DataExchange.Authentication;
using Forma;
using System;
using FormaRhino;
using Rhino;

namespace FormaRhinoCore;

public static partial class FormaClient
{
    public class Authenticator : IAccessToken
    {
        private const string forgeClientId = "YOUR_FORGE_CLIENT_ID";
        private const string forgeAuthScope = "data:search data:read data:write";
        private static readonly ThreeLeggedWithPKCE forgeAuth = new (new AuthOptions
            {ClientId = forgeClientId, Scope = forgeAuthScope, Logger = new Logger(), CallBack = "http://127.0.0.1:45678/", AuthBaseUrl = "https://developer.api.autodesk.com"});

        private string lastRetrievedToken;

        // While set, GetAccessToken returns the last retrieved token without calling into the auth library.
        internal static bool SuppressAuthThreadCalls = false;

        /// <summary>
        /// Scope that sets SuppressAuthThreadCalls for its lifetime and restores the previous value
        /// on Dispose, so nested scopes unwind correctly.
        /// </summary>
        public class AuthThreadCallSuppress: IDisposable
        {
            private readonly bool before = SuppressAuthThreadCalls;
            public AuthThreadCallSuppress()
            {
                SuppressAuthThreadCalls = true;
            }
            public void Dispose()
            {
                SuppressAuthThreadCalls = before;
            }
        }

        /// <summary>
        /// Async void: a failure from GetUserInfoAsync is swallowed and leaves the flag unset, so
        /// the next successful token retrieval tries again.
        /// </summary>
        private async void RecordUserInfo()
        {
            if (recordedUserInfo) return;
            try
            {
                Logging.RecordUserInfo(await forgeAuth.GetUserInfoAsync());
                recordedUserInfo = true;
            }
            catch
            {
            }
        }

        private static bool recordedUserInfo = false;

        public string GetAccessToken()
        {
            if (!SuppressAuthThreadCalls)
            {
                var tok = forgeAuth.GetToken();
                if (!string.IsNullOrEmpty(tok))
                {
                    lastRetrievedToken = tok;
                    RecordUserInfo();
                }
            }
            // Null until a non-empty token has been retrieved by this instance.
            return lastRetrievedToken;
        }


        internal static void ResetToken()
        {
            forgeAuth.ResetToken();
            recordedUserInfo = false;
        }
    }
}
