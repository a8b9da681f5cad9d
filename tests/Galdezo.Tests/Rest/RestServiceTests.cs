using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Galdezo.Rest;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using Galdezo.WebServer;
using Xunit;

namespace Galdezo.Tests.Rest
{
    [RestResource]
    public class Item : IRestEntity
    {
        [RestProperty(Key = true)]
        public string Id { get; set; }
        [RestProperty(Required = true)]
        public string Name { get; set; }
        [RestProperty]
        public int Rank { get; set; }
        [RestProperty]
        public DateTime Created { get; private set; } = DateTime.UtcNow;

        string IRestEntity.ID => Id;
        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input) { input.Update(this); return this; }
        void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity input) => throw new NotImplementedException();
        void IRestEntity.Delete(RestRequestContext request) => throw new NotImplementedException();
        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request) => Array.Empty<IRestAnnotation>();
    }

    [RestResource]
    public class Items : IRestEntitySet<string, Item>
    {
        public readonly Dictionary<string, Item> All = new Dictionary<string, Item>();
        public IRestEntity Get(RestRequestContext request, string id) => All.TryGetValue(id, out var item) ? item : null;
        public IEnumerable<IRestEntity> List(RestRequestContext request) => All.Values;
        public IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type) => Array.Empty<IRestAnnotation>();
        public IRestEntity Add(RestRequestContext request, IRestEntity entity) => All[((Item)entity).Id] = (Item)entity;
        public IRestEntity Create(RestRequestContext request, Stream stream) => throw new NotSupportedException();
    }

    [RestResource]
    public class Root
    {
        [RestProperty]
        public Items Items { get; } = new Items();
    }

    /// <summary>The tiny service: its root holds the item set.</summary>
    public class ItemService : RestService
    {
        public readonly Root Root = new Root();
        public ItemService() : base("/api/") { }
        protected override Task<object> RootAsync(object session) => Task.FromResult<object>(Root);
    }

    /// <summary>An item as the REST client reads it back.</summary>
    [RestResource]
    public class ClientItem : IRestClientEntity
    {
        [RestProperty]
        public string Id { get; set; }
        [RestProperty]
        public string Name { get; set; }
        string IRestClientEntity.ID => Id;
        public string Path { get; set; }
        public object Context { get; set; }
    }

    public class RestServiceTests
    {
        /// <summary>Answers GET /api/items/a with an item and anything else with a fault written as the service writes it.</summary>
        private static Loopback.Handler FixedItemHandler() => new Loopback.Handler("/api/", async httpContext =>
        {
            HttpResponse response = httpContext.Response;
            using Stream output = response.OutputStream;
            if (httpContext.Request.RawUrl == "/api/items/a")
            {
                await output.WriteAsync(System.Text.Encoding.UTF8.GetBytes("{\"id\":\"a\",\"name\":\"alpha\"}"));
                return;
            }
            response.StatusCode = HttpStatusCode.BadRequest;
            await new RestMessageWriter(output).WriteErrorAsync(new RestBadRequestException("no such item"));
        });

        private static ItemService CreateService()
        {
            var service = new ItemService();
            foreach (var (id, name, rank) in new[] { ("a", "alpha", 3), ("b", "beta", 1), ("c", "gamma", 2) })
                service.Root.Items.All[id] = new Item { Id = id, Name = name, Rank = rank };
            return service;
        }

        [Fact]
        public async Task RequestRefusedBySecurityHandlerIsForbidden()
        {
            var service = CreateService();
            string seen = null;
            service.SecurityHandler = (context, session, path) => { seen = path; return false; };
            var (listener, client) = await Loopback.StartAsync(service);
            try
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("api/items/a")).StatusCode);
                Assert.Equal("/items/a", seen);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task UnexpectedFaultIsSentWithoutItsTypeOrMessage()
        {
            foreach (Exception fault in new Exception[] { new IOException("disk /srv/db is full"), new Galdezo.DAL.DalException("dal", "disk /srv/db is full") })
            {
                using var output = new MemoryStream();
                await new RestMessageWriter(output).WriteErrorAsync(fault);
                string body = System.Text.Encoding.UTF8.GetString(output.ToArray());

                Assert.DoesNotContain("/srv/db", body);
                Assert.DoesNotContain(fault.GetType().FullName, body);
                Assert.Equal("An error has occurred.", Galdezo.Json.JsonSerializer.FromStream<RestErrorResponse>(new MemoryStream(output.ToArray())).Error.Message);
            }

            var response = new RestErrorResponse(new IOException("disk /srv/db is full"));
            Assert.Equal(("InternalError", "An internal error occurred"), (response.Error.Code, response.Error.Message));
            Assert.Empty(response.Error.Details);
        }

        [Fact]
        public void PathResolvesSetThenKey()
        {
            var service = CreateService();
            var rootType = (RestComplexType)service.Model.Get(typeof(Root));

            RestPath path = RestPath.Parse(rootType, "/items/b");

            Assert.IsType<RestPathNavigationSegment>(path[0]);
            Assert.IsType<RestEntitySetType>(path[0].TypeReference);
            var key = Assert.IsType<RestPathKeySegment>(path[1]);
            Assert.Equal("b", key.Name);
            Assert.Equal(typeof(Item), key.TypeReference.NativeType);
            Assert.Throws<RestTokenizerException>(() => RestPath.Parse(rootType, "/missing"));
        }

        [Fact]
        public void PathKeepsBatchAndMetadataSegmentsOnRoot()
        {
            var rootType = (RestComplexType)CreateService().Model.Get(typeof(Root));

            Assert.IsType<RestPathBatchSegment>(Assert.Single(RestPath.Parse(rootType, "/$batch").Segments));
            Assert.IsType<RestPathMetadataSegment>(Assert.Single(RestPath.Parse(rootType, "/$metadata").Segments));
        }

        [Fact]
        public void OrderByAndTopApplyToEntries()
        {
            var service = CreateService();
            var itemType = (RestEntityType)service.Model.Get(typeof(Item));
            var query = new RestQueryParser(itemType, "?$orderby=rank&$top=2");

            var sorter = new RestEntrySorter(query.ParseOrderBy());
            var ordered = service.Root.Items.All.Values.Select(i => (RestEntry)service.Model.ToEntry(i)).OrderBy(e => e, sorter.Comparer);

            Assert.Equal(new[] { "b", "c", "a" }, ordered.Select(e => ((Item)e.Resource).Id));
            Assert.Equal(2, query.ParseTop());
            Assert.Throws<RestTokenizerException>(() => new RestQueryParser(itemType, "?$top=two").ParseTop());
        }

        private static object NewInternal(Type type, params object[] args) =>
            Activator.CreateInstance(type, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, args, null);

        /// <summary>Runs the node's Evaluate or Simplify on the entry, as a filter does.</summary>
        private static object RunNode(RestNode node, string method, RestEntry entry) =>
            typeof(RestNode).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(node, new object[] { entry, null, RestFilterFlags.Default });

        private static RestNode PropertyNode(RestModel model, Type type, string name) =>
            (RestNode)typeof(RestNode).Assembly.GetType("NodeFactory").GetMethod("CreatePropertyNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new[] { typeof(RestComplexType), typeof(string) }, null)
                .Invoke(null, new object[] { (RestComplexType)model.Get(type), name });

        [Fact]
        public void ComparisonSimplifiesAsItEvaluates()
        {
            var service = CreateService();
            RestEntry entry = service.Model.ToEntry(service.Root.Items.All["a"]);
            var rank = PropertyNode(service.Model, typeof(Item), "rank");
            var one = NewInternal(typeof(RestConstantNode), service.Model, 1L);

            foreach (var (op, expected) in new[] { ("gt", true), ("ge", true), ("lt", false), ("le", false) })
            {
                // The parser hands the operands over as it pops them: the right one first.
                var node = (RestNode)NewInternal(typeof(RestBinaryOperatorNode), service.Model, op, one, rank);
                Assert.Equal(expected, RunNode(node, "Evaluate", entry));
                Assert.Equal(expected, RunNode(node, "Simplify", entry));
            }
        }

        [Fact]
        public void NegationOfNullSimplifiesToNullAsItEvaluates()
        {
            var service = CreateService();
            RestEntry entry = service.Model.ToEntry(new Item { Id = "n" });
            string not = ((System.Collections.IDictionary)typeof(RestUnaryOperatorNode).GetField("Operators", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Keys.Cast<string>().Single();
            var node = (RestNode)NewInternal(typeof(RestUnaryOperatorNode), service.Model, not, PropertyNode(service.Model, typeof(Item), "name"));

            Assert.Null(RunNode(node, "Evaluate", entry));
            Assert.Null(RunNode(node, "Simplify", entry));
        }

        [Fact]
        public void VersionInRangeIsAFlagAndVersionCompareAnOrder()
        {
            var model = CreateService().Model;
            RestNode Function(string name, string version) => (RestNode)NewInternal(typeof(RestSingleValueFunctionNode), name,
                new RestNode[] { (RestNode)NewInternal(typeof(RestConstantNode), model, version), (RestNode)NewInternal(typeof(RestConstantNode), model, "1.0-2.0") });

            Assert.Equal(true, RunNode(Function("versioninrange", "1.5"), "Evaluate", null));
            Assert.Equal(false, RunNode(Function("versioninrange", "3.0"), "Evaluate", null));
            Assert.Equal(0, RunNode(Function("versioncompare", "1.5"), "Evaluate", null));
            Assert.Equal(1, RunNode(Function("versioncompare", "3.0"), "Evaluate", null));
        }

        [Fact]
        public void TokenizerReadsGuidInEitherCase()
        {
            foreach (var text in new[] { "ab2504e0-4f89-11d3-9a0c-0305e82c3301", "AB2504E0-4F89-11D3-9A0C-0305E82C3301" })
            {
                var tokenizer = NewInternal(typeof(RestNode).Assembly.GetType("QueryTokenizer"), text, ParseMode.Default);
                var args = new object[1];
                var kind = tokenizer.GetType().GetMethod("ReadWithValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tokenizer, args);

                Assert.Equal(TokenKind.Guid, kind);
                Assert.Equal(Guid.Parse(text), args[0]);
            }
        }

        [Fact]
        public void EntryCreatesAndPatchesOnlyWritableProperties()
        {
            var service = CreateService();
            var itemType = service.Model.Get(typeof(Item));

            var created = (Item)itemType.Create(service.Model.CreateEntry(new Dictionary<string, object> { ["id"] = "d", ["name"] = "delta", ["rank"] = 4L }));
            Assert.Equal(("d", "delta", 4), (created.Id, created.Name, created.Rank));

            var missing = Assert.Throws<RestBadRequestException>(() => itemType.Create(service.Model.CreateEntry(new Dictionary<string, object> { ["id"] = "e" })));
            Assert.Equal("name", missing.Target);

            service.Model.CreateEntry(new Dictionary<string, object> { ["name"] = "renamed" }).Update(created);
            Assert.Equal("renamed", created.Name);
            var readOnly = Assert.Throws<RestBadRequestException>(() => service.Model.CreateEntry(new Dictionary<string, object> { ["created"] = DateTime.MinValue }).Update(created));
            Assert.Equal("created", readOnly.Target);
        }

        [Fact]
        public void MetadataListsEntityTypeWithKey()
        {
            var model = new RestModel(typeof(Item).Assembly);
            using var output = new MemoryStream();

            model.Export(output);

            string xml = System.Text.Encoding.UTF8.GetString(output.ToArray());
            Assert.Contains("<EntityType ", xml);
            Assert.Contains("<Key><PropertyRef Name=\"id\" /></Key>", xml);
        }

        [Fact]
        public async Task ClientReadsEntityAndFault()
        {
            var (listener, http) = await Loopback.StartAsync(FixedItemHandler());
            try
            {
                var client = new RestClient(new Uri(http.BaseAddress, "api"));

                ClientItem item = client.Get<ClientItem>("/items/a");
                Assert.Equal(("a", "alpha", "/items/a"), (item.Id, item.Name, item.Path));
                Assert.Same(client, item.Context);

                var fault = Assert.Throws<RestException>(() => client.Get<ClientItem>("/items/x"));
                Assert.Equal((HttpStatusCode.BadRequest, "bad_request", "no such item"), (fault.StatusCode, fault.Code, fault.Message));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
