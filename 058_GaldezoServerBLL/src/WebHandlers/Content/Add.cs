/*
 * Stores each part of a multipart POST as content in the device's zone and returns a JSON
 * AddResponse. Only sessions with a device token pass. The chunkOffset and chunkSize query values
 * select the chunked overload of Contents.Add when both are set; otherwise each part is stored
 * whole. Parts are read one after another from the request stream, and each stored part appends
 * its field name, filename and new content ID to the response. A failing part sets the response's
 * fault while the loop continues; errors before the loop produce a ResponseBase fault with status
 * 200.
 */
using System;
using System.IO;
using System.Net;
using Galdezo.WebServer;

using Galdezo.API.Server.V2;
using static Galdezo.API.Server.V2.Content;
using Galdezo.Json;

namespace Galdezo.Server.BLL.WebHandlers.Content
{
    public class Add : RequestHandler
    {
        public Add() : base("/svc2/content/")
        {
            this.SessionCookie = true;
        }

        protected override void HandleRequest(HttpContext httpContext, EnvironmentContext deviceContext)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;
            try
            {
                if (request.Method != "POST") throw new FaultException(FaultCode.InvalidMethod);

                // If we do not have an session -> access denied
                if (deviceContext == null || deviceContext.Token == null) throw new FaultException(FaultCode.NoSession);

                // Currently we allow contents only for devices
                if ((deviceContext.Token as AccessTokenDevice) == null) throw new FaultException(FaultCode.AccessDenied);

                Zone zone = deviceContext.Zone;

                // Both stay null unless parsed from the query; only when both have values is the
                // chunked Add used.
                int? chunkOffset = null;
                int? chunkSize = null;

                // A value that Convert.ToInt32 rejects, as non-numeric or out of Int32 range, is
                // silently dropped, and the upload proceeds without chunking.
                try {
                    if (request.QueryString["chunkSize"] != null) {
                        chunkSize = chunkOffset = Convert.ToInt32(request.QueryString["chunkSize"]);
                    }
                    else {
                        if (request.QueryString["chunkOffset"] != null) {
                            chunkOffset = Convert.ToInt32(request.QueryString["chunkOffset"]);
                        }

                        if (request.QueryString["chunkSize"] != null) {
                            chunkSize = Convert.ToInt32(request.QueryString["chunkSize"]);
                        }
                    }
                }
                catch {

                }

                // Try to decode multipart data
                MultipartDecoder MultipartDecoder = new MultipartDecoder(request.InputStream);
                var Response = new AddResponse();

                // NextAsync is waited on synchronously and returns false when no parts remain; the
                // decoder, positioned on the current part, is passed to Contents.Add as the data
                // source.
                while (MultipartDecoder.NextAsync().GetAwaiter().GetResult())
                {
                    // GetFileName drops any directory part the client sent, e.g. "dir/a.txt"
                    // becomes "a.txt".
                    string filename = global::System.IO.Path.GetFileName(MultipartDecoder.Filename);

                    try {
                        BLL.Content content = null;

                        if (chunkOffset != null && chunkSize != null) {
                            content = zone.Contents.Add(MultipartDecoder, filename, chunkOffset.Value, chunkSize.Value);
                        }
                        else {
                            content = zone.Contents.Add(MultipartDecoder, filename);
                        }

                        Response.content.Add(
                            new AddResponseItem() {
                                name = MultipartDecoder.Name,
                                filename = filename,
                                contentId = content.ID
                            }
                        );
                    }
                    catch (FaultException exc)
                    {
                        // Each failing part overwrites the fault, so only the last failure is
                        // reported, while the items of parts stored before and after it stay in
                        // the content list.
                        Response.fault = new ResponseFault(exc);
                    }
                    catch (Exception exc) {
                        // Exceptions that are not FaultException are reported as InternalError
                        // with only their message.
                        Response.fault = new ResponseFault(FaultCode.InternalError, exc.Message);
                    }
                }

                response.ContentType = "application/json";
                JsonSerializer.ToStream<AddResponse>(Response, response.OutputStream);
            }
            catch (Exception exc)
            {
                // Failures before or outside the part loop, such as method, session or token
                // checks, are answered here as JSON with status 200.
                ResponseBase Response = new ResponseBase();
                Response.fault = new ResponseFault(exc);

                response.ContentType = "application/json";
                response.StatusCode = HttpStatusCode.OK;
                JsonSerializer.ToStream<ResponseBase>(Response, response.OutputStream);
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so finally cannot throw.
                    response.Close();
                }
                catch
                {
                }
            }
        }
    }
}
