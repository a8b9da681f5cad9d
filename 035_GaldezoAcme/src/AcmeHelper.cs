using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Acme.Protocol;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Jwt;

namespace Galdezo.Acme
{
    /// <summary>
    /// Acme authorization object
    /// </summary>
    [JsonObject]
    public class AcmeAuthorization
    {
        /// <summary>
        /// Represents the current status of this authorization
        /// </summary>
        [JsonProperty(Name = "status")]
        public string Status { get; internal set; }

        /// <summary>
        /// List of challenges available to complete this authorization process
        /// </summary>
        [JsonProperty(Name = "challenges")]
        public AcmeAuthorizationChallenge[] Challenges { get; internal set; }

        /// <summary>
        /// Url that identifies the Authorization
        /// </summary>
        [JsonProperty(Name = "url")]
        internal Uri Url { get; set; }
    }

    [JsonObject]
    public class AcmeAuthorizationChallenge
    {
        /// <summary>
        /// the challenge type
        /// </summary>
        [JsonProperty(Name = "type")]
        public string Type { get; internal set; }

        /// <summary>
        /// the challenge token
        /// </summary>
        [JsonProperty(Name = "token")]
        public string Token { get; internal set; }

        /// <summary>
        /// the key authorization
        /// </summary>
        [JsonProperty(Name = "keyAuthorization")]
        public string KeyAuthorization { get; internal set; }

        /// <summary>
        /// Url that identifies the Authorization Challenge
        /// </summary>
        [JsonProperty(Name = "url")]
        internal Uri Url { get; set; }
    }    

    /// <summary>
    /// Acme protocoal error object
    /// </summary>
    [JsonObject]
    public class AcmeException : Exception
    {
        /// <summary>
        /// the error type code
        /// </summary>
        [JsonProperty(Name = "type")]
        public string Type { get; }

        /// <summary>
        /// the error details
        /// </summary>
        [JsonProperty(Name = "detail")]
        public string Detail { get; }                

        internal AcmeException(Error error) : base(error.type + " : " + error.detail)
        {            
            Type = error.type;
            Detail = error.detail;
        }

        internal AcmeException(string type, string detail) : base(type+" : "+detail)
        {
            Type = type;
            Detail = detail;
        }
    }
}
