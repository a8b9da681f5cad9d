using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Galdezo.Rest;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using Galdezo.WebServer;
using Xunit;

namespace Galdezo.Tests.Rest
{
    [RestResource]
    public class ModelShape
    {
        [RestProperty]
        public string Name { get; set; }
    }

    [RestResource]
    public class ModelCircle : ModelShape
    {
        [RestProperty]
        public int Radius { get; set; }
    }

    [RestResource]
    public class ModelDrawing
    {
        [RestProperty]
        public ModelShape[] Shapes { get; set; }
    }

    [RestResource]
    public class ModelCounter
    {
        [RestProperty]
        public int Total { get; set; }
        [RestProperty]
        public byte Level { get; set; }
        [RestProperty]
        public uint Size { get; set; }
    }

    /// <summary>An open type: entries beside its declared property are kept in the dictionary itself.</summary>
    [RestResource]
    public class ModelBag : Dictionary<string, object>
    {
        [RestProperty]
        public string Title { get; set; }
    }

    public enum ModelLevel : byte { Low = 1, High = 200 }

    public enum ModelSpan : long { Short = 1, Long = 100000 }

    public class RestModelTests
    {
        /// <summary>Answers GET /api/items in two pages, the first carrying the link to the second.</summary>
        private static Loopback.Handler PagedItemHandler() => new Loopback.Handler("/api/", async httpContext =>
        {
            using Stream output = httpContext.Response.OutputStream;
            string body = httpContext.Request.RawUrl.Contains("skiptoken")
                ? "{\"odata.count\":3,\"local\":[{\"id\":\"c\",\"name\":\"gamma\"}]}"
                : "{\"odata.count\":3,\"odata.nextLink\":\"/api/items?$skiptoken=2\",\"local\":[{\"id\":\"a\",\"name\":\"alpha\"},{\"id\":\"b\",\"name\":\"beta\"}]}";
            await output.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
        });

        [Fact]
        public void CastOnCollectionKeepsItemType()
        {
            var model = new RestModel();
            model.Get(typeof(ModelCircle));
            var drawingType = (RestComplexType)model.Get(typeof(ModelDrawing));

            RestPath path = RestPath.Parse(drawingType, "/shapes/Galdezo.Tests.Rest.ModelCircle");

            var cast = Assert.IsType<RestCollectionType>(path[1].TypeReference);
            Assert.Equal(typeof(ModelCircle), cast.ItemType.NativeType);
            Assert.Equal(RestValueType.Complex, cast.Type);
        }

        [Fact]
        public void EnumsOfOtherUnderlyingTypesRegister()
        {
            var model = new RestModel();

            var level = Assert.IsType<RestEnumType>(model.Get(typeof(ModelLevel)));
            Assert.Equal(new[] { ("Low", 1), ("High", 200) }, level.Members.Select(m => (m.Name, m.Value)));
            var span = Assert.IsType<RestEnumType>(model.Get(typeof(ModelSpan)));
            Assert.Equal(new[] { ("Short", 1), ("Long", 100000) }, span.Members.Select(m => (m.Name, m.Value)));
        }

        [Fact]
        public void MetadataDeclaresSignedAndUnsignedIntegers()
        {
            var model = new RestModel();
            model.Get(typeof(ModelCounter));
            using var output = new MemoryStream();

            model.Export(output);

            string xml = System.Text.Encoding.UTF8.GetString(output.ToArray());
            Assert.Contains("<Property Name=\"total\" Type=\"Int32Signed\">", xml);
            Assert.Contains("<Property Name=\"level\" Type=\"Int8Unsigned\">", xml);
            Assert.Contains("<Property Name=\"size\" Type=\"Int32Unsigned\">", xml);
        }

        [Fact]
        public void MappedOpenEntryListsDeclaredPropertyOnce()
        {
            var bag = new ModelBag { Title = "declared" };
            bag["title"] = "stored";
            bag["color"] = "red";

            RestMappedEntry entry = new RestModel().ToEntry(bag);

            Assert.Equal(new[] { ("title", (object)"declared"), ("color", "red") }, entry.Properties.Select(p => (p.Name, p.Value)));
        }

        [Fact]
        public void CustomOpenEntryListsDeclaredPropertyOnce()
        {
            var bag = new ModelBag { Title = "declared" };
            bag["title"] = "stored";
            bag["color"] = "red";
            var bagType = new RestModel().Get(typeof(ModelBag));
            var constructor = typeof(RestCustomEntry).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(RestType), typeof(object) }, null);

            var entry = (RestCustomEntry)constructor.Invoke(new object[] { bagType, bag });

            Assert.Equal(new[] { ("title", (object)"declared"), ("color", "red") }, entry.Properties.Select(p => (p.Name, p.Value)));
        }

        [Fact]
        public async Task PagedListFollowsNextLink()
        {
            var (listener, http) = await Loopback.StartAsync(PagedItemHandler());
            try
            {
                var client = new RestClient(new Uri(http.BaseAddress, "api"));

                IEnumerable<ClientItem> items = client.List<ClientItem>("/items", out int count);

                Assert.Equal(new[] { "a", "b", "c" }, items.Select(i => i.Id));
                Assert.Equal(3, count);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
