using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using Galdezo.WebServer;
using Xunit;

namespace Galdezo.Tests.WebServer
{
    public class ContentHandlerTests
    {
        [Fact]
        public async Task PathsOutsideTheFolderRootAreNotServed()
        {
            string root = Directory.CreateTempSubdirectory().CreateSubdirectory("ui").FullName;
            File.WriteAllText(Path.Combine(root, "app.css"), "body { color: red }");
            File.WriteAllText(Path.Combine(root, "..", "secret.css"), "secret");
            var (listener, client) = await Loopback.StartAsync(new RequestContentHandler("/ui/", root));
            try
            {
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("ui/%2E%2E%2Fsecret.css")).StatusCode);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task MissingZipEntryIsNotFound()
        {
            string zipPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "content.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("index.html").Open()))
                    writer.Write("<html>home</html>");
                using (var writer = new StreamWriter(zip.CreateEntry("js/app.js").Open()))
                    writer.Write("var app = 1;");
            }
            var (listener, client) = await Loopback.StartAsync(new RequestZipContentHandler("/", zipPath));
            try
            {
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("js/missing.js")).StatusCode);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void CookieWithoutExpiryIsSentAsSessionCookie()
        {
            var context = new Microsoft.AspNetCore.Http.DefaultHttpContext();
            HttpResponse response = new AdaptedHttpResponse(context);

            response.SetCookie(new Cookie("session", "1234", "/"));

            string header = context.Response.Headers["Set-Cookie"].ToString();
            Assert.StartsWith("session=1234", header);
            Assert.DoesNotContain("expires", header);
        }
    }
}
