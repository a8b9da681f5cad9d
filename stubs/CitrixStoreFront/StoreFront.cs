// Stand-in for a Citrix StoreFront store (no StoreFront server can run here). It answers, on
// 127.0.0.1, the calls that Galdezo.Citrix.WebAPI (045) makes to list a store's resources and load
// their icons: the pre-authentication context, the resource list and the icon files. The resources
// are the ones a test hands in. Own code, written from the connector's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Stubs.CitrixStoreFront
{
    public sealed class StoreFront : IDisposable
    {
        /// <summary>One published resource; IconPath is relative to the store's address.</summary>
        public sealed class Item
        {
            public string Id;
            public string Name;
            public string Type;
            public string Description;
            public string IconPath;
            public byte[] Icon;
        }

        private const string ListPath = "Resources/List";

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Item> items = new List<Item>();
        private readonly string csrfToken = Guid.NewGuid().ToString("N");

        /// <summary>The store's address, ending in a slash, as the connector's url setting takes it.</summary>
        public Uri Url { get; }

        /// <summary>Number of resource lists served.</summary>
        public int Lists;

        public StoreFront(IEnumerable<Item> resources)
        {
            items.AddRange(resources);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = new Uri($"http://127.0.0.1:{port}/Citrix/StoreWeb/");
            listener.Prefixes.Add(Url.ToString());
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.Substring(Url.AbsolutePath.Length);

            if (request.HttpMethod == "GET" && path == "PreAuth/getContext.aspx")
            {
                // Starts the session: the CSRF token the list call must echo, and the cookie the
                // icon call reads.
                response.Cookies.Add(new Cookie("CtxsCSRFToken", csrfToken, "/"));
                response.Cookies.Add(new Cookie("NSC_xc_jendgg_tupmf_MC", Url.Scheme == Uri.UriSchemeHttps ? "Yes" : "No", "/"));
                Write(response, "text/xml", $"<PreAuthContext AuthenticationType=\"{ListPath}\" />");
                return;
            }

            if (request.HttpMethod == "POST" && path == ListPath)
            {
                if (request.Headers["Csrf-Token"] != csrfToken || request.Cookies["CtxsCSRFToken"]?.Value != csrfToken)
                {
                    response.StatusCode = 403;
                    return;
                }

                using (var reader = new StreamReader(request.InputStream))
                using (var body = JsonDocument.Parse(reader.ReadToEnd()))
                {
                    if (!body.RootElement.TryGetProperty("getRequest", out _))
                    {
                        response.StatusCode = 400;
                        return;
                    }
                }

                Interlocked.Increment(ref Lists);
                var resources = new List<Dictionary<string, object>>();
                foreach (var item in items)
                {
                    resources.Add(new Dictionary<string, object>
                    {
                        ["id"] = item.Id,
                        ["name"] = item.Name,
                        ["type"] = item.Type,
                        ["description"] = item.Description,
                        ["iconurl"] = item.IconPath,
                        ["shortcuturl"] = new Uri(Url, "#/launch/" + Uri.EscapeDataString(item.Id)).ToString(),
                        ["launchurl"] = new Uri(Url, "Resources/LaunchIca/" + Uri.EscapeDataString(item.Id)).ToString()
                    });
                }
                Write(response, "application/json", JsonSerializer.Serialize(new Dictionary<string, object> { ["resources"] = resources }));
                return;
            }

            if (request.HttpMethod == "GET")
            {
                foreach (var item in items)
                {
                    if (item.IconPath != null && item.Icon != null && path == item.IconPath)
                    {
                        response.ContentType = "image/png";
                        response.OutputStream.Write(item.Icon, 0, item.Icon.Length);
                        return;
                    }
                }
            }

            response.StatusCode = 404;
        }

        private static void Write(HttpListenerResponse response, string type, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            response.ContentType = type;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
