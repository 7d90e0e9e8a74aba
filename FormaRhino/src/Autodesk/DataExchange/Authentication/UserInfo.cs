/*
 * Holds the signed-in user's profile. Json.NET fills each property from the JSON key named in its
 * attribute, and keys that are absent leave the property null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Autodesk.DataExchange.Authentication
{
    public class UserInfo
    {
        [JsonProperty("given_name")]
        public string FirstName { get; set; }
        [JsonProperty("family_name")]
        public string LastName { get; set; }
        [JsonProperty("sub")]
        public string UserId { get; set; }
        [JsonProperty("preferred_username")]
        public string UserName { get; set; }
        [JsonProperty("email")]
        public string EmailId { get; set; }
        [JsonProperty("thumbnails")]
        public Dictionary<string, string> ThumbnailURLs { get; set; }
    }
}
