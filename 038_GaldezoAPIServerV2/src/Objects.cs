/*
 * Data carriers for the API. ApiContext holds the zone URI, which requests put in the Host header
 * under DNS load balancing, and it serialises only that property, as "zoneUri". DownloadResponse
 * carries the outcome of a download.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ApiContext
    {
        public ApiContext(string uri)
        {
            ZoneURI = uri;
        }

        [JsonProperty(Name = "zoneUri")]
        public string ZoneURI { get; set; }
    }

    /// <summary>
    /// Result is fixed by the constructor, and the other values are filled in by object
    /// initialisers. Non-OK results keep the defaults, so OutputStream is null unless Result is OK.
    /// </summary>
    public class DownloadResponse
    {
        private readonly RequestResult _result;
        private long _length;
        private string _filename;
        private DateTime _lastModified;
        private System.IO.Stream _stream;

        public RequestResult Result { get { return _result; } }
        /// <summary>
        /// Copied from ContentLength, which is -1 when the server sent no length.
        /// </summary>
        public long Length { get { return _length; } set { _length = value; } }
        public string Filename { get { return _filename; } set { _filename = value; } }
        public DateTime LastModified { get { return _lastModified; } set { _lastModified = value; } }
        public System.IO.Stream OutputStream { get { return _stream; } set { _stream = value; } }

        public DownloadResponse(RequestResult result)
        {
            _result = result;
        }
    }
}
