using System;
using System.IO;
using System.Net;
using System.Text;
using Galdezo.Common;

namespace Galdezo.WebServer {
    public class HttpResponseListener : HttpResponse {
        private readonly HttpListenerResponse response;
        private readonly CountedStream Stream;

        public override HttpStatusCode StatusCode {
            get => (HttpStatusCode)response.StatusCode;
            set { response.StatusCode = (int)value; }
        }

        public override WebHeaderCollection Headers => response.Headers;
        public override void AddHeader(string name, string value) {
            response.AddHeader(name, value);
        }

        public override long ContentLength64 {
            get => response.ContentLength64;
            set { response.ContentLength64 = value; }
        }

        public override Stream OutputStream => Stream;
        public override void Close() => response.Close();
        public override Encoding ContentEncoding {
            get => response.ContentEncoding;
            set { response.ContentEncoding = value; }
        }
        public override void SetCookie(Cookie cookie) => response.SetCookie(cookie);

        public long BytesWritten => Stream.BytesWritten;

        internal HttpResponseListener(HttpListenerResponse response) {
            this.response = response ?? throw new ArgumentException("response is null", nameof(response));
            this.Stream = new CountedStream(this.response.OutputStream);
        }
    }
}
