/*
 * Holds the settings for signing in: client id, an optional secret, the callback address and a
 * logger. The sign-in flow is chosen from whether a secret is set. Validate must run before Scope
 * is read, because only Validate fills Scope for the chosen flow.
 */
using System;

using Autodesk.DataExchange.Core.Interface;

namespace Autodesk.DataExchange.Authentication
{
    public class AuthOptions
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string CallBack { get; set; }
        internal string Scope { get; set; }
        internal string AuthBaseUrl { get; set; }
        public ILogger Logger { get; set; }
        /// <summary>
        /// An empty or null ClientSecret means the PKCE flow, and any non-empty secret means the
        /// three-legged flow.
        /// </summary>
        internal AuthType AuthType
        {
            get
            {

                if (string.IsNullOrEmpty(ClientSecret))
                {
                    return AuthType.PKCE;
                }

                return AuthType.ThreeLeggedAPI;
            }
        }

        public AuthOptions()
        {
            AuthBaseUrl = "https://developer.api.autodesk.com";
        }
        /// <summary>
        /// Throws ArgumentNullException for an empty ClientId or CallBack before any scope list is
        /// chosen, so Scope stays unset when validation fails.
        /// </summary>
        internal void Validate()
        {
            if (string.IsNullOrEmpty(this.ClientId))
                throw new ArgumentNullException(nameof(ClientId));
            if (string.IsNullOrEmpty(this.CallBack))
                throw new ArgumentNullException(nameof(CallBack));

            if (this.AuthType == AuthType.ThreeLeggedAPI)
            {
                Scope = "DataRead,DataWrite,DataCreate,DataSearch,BucketCreate,BucketRead,BucketUpdate,BucketDelete,CodeAll,AccountRead,AccountWrite,UserProfileRead,ViewablesRead";
            }
            else
            {
                Scope = "code:all data:write data:read bucket:create bucket:delete bucket:read account:write data:search";
            }
        }
    }
}
