/*
 * Answers requests at "/" with a small HTML status page. A GET gets a 200 body, and any other
 * method gets a 405 status and body. Both kinds of reply carry Date and Last-Modified headers set
 * to the current UTC time.
 */
using Galdezo.WebServer;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Galdezo.Satellite.BLL.WebHandlers.Server
{
    public class Status : RequestHandlerAsync
    {
        public Status()
            : base("/")
        {
            // Turned off for this handler; the page reads no session data.
            Session = false;
        }

        protected override async Task HandleRequestAsync(HttpContext httpContext)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;
            response.ContentType = "text/html";
            // The "R" format gives RFC 1123 text, the form HTTP date headers use.
            response.AddHeader("Date", DateTime.UtcNow.ToString("R"));
            response.Headers["Server"] = "GALDEZO";
            // Same moment as Date, so the page always looks freshly generated.
            response.Headers["Last-Modified"] = DateTime.UtcNow.ToString("R");
            if (request.Method != "GET")
            {
                await ShowErrorAsync(HttpStatusCode.MethodNotAllowed, response).ConfigureAwait(false);

                // Disposing the StreamWriter flushes the text and closes the response's output
                // stream, which ends the response.
                using (StreamWriter os = new StreamWriter(response.OutputStream))
                {
                    await os.WriteAsync("<h1>405 Method Not Allowed</h1><hr><center>GALDEZO</center>").ConfigureAwait(false);
                }
            }
            else
            {
                using (StreamWriter os = new StreamWriter(response.OutputStream))
                {
                    await os.WriteAsync("<h1>200 OK</h1><hr><center>GALDEZO</center>").ConfigureAwait(false);
                }
            }
        }
    }
}
