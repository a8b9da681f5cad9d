using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Json;
using Xunit;

namespace Galdezo.Tests.Json
{
    public class JsonSerializerTests
    {
        public enum Color { Red, Green }

        [JsonObject(MemberSerialization.OptIn)]
        public class Entity
        {
            [JsonProperty("id")] public Guid ID;
            [JsonProperty(Name = "label", Ignore = IgnoreCondition.WhenNull)] public string Label { get; set; }
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)] public int Count;
            [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public List<string> Tags = new List<string>();
            [JsonProperty(Ignore = IgnoreCondition.WhenWriting)] public string Secret;
            [JsonProperty(Ignore = IgnoreCondition.WhenReading)] public string Computed = "c";
            [JsonProperty(Ignore = IgnoreCondition.Always)] public string Never = "n";
            [JsonProperty] public Color Color;
            [JsonProperty] public Dictionary<string, int> Scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public string NotOptedIn = "x";
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class Plain
        {
            public string Name = "a";
            [JsonProperty(Ignore = IgnoreCondition.Always)] public string Hidden = "h";
            [JsonProperty(Required = true)] public int Must { get; set; }
        }

        [JsonDerivedType(typeof(Circle), "circle")]
        public class Shape { [JsonProperty] public int Id; }
        public class Circle : Shape { [JsonProperty] public double Radius; }

        [JsonObject(MemberSerialization.OptIn)]
        public class Drawing { [JsonProperty] public List<Shape> Shapes; [JsonProperty] public DateTime At; }

        [Fact]
        public void AttributedClassRoundTripsUnderItsNamesAndIgnoreRules()
        {
            var id = Guid.NewGuid();
            var entity = new Entity { ID = id, Color = Color.Green, Secret = "s" };
            entity.Scores["Math"] = 3;

            string json = JsonSerializer.ToString(entity, new JsonObjectContract { EnumFormat = EnumFormat.String });
            Assert.Equal("{\"id\":\"" + id + "\",\"Computed\":\"c\",\"Color\":\"Green\",\"Scores\":{\"Math\":3}}", json);

            var back = JsonSerializer.FromString<Entity>("{\"id\":\"" + id + "\",\"label\":\"L\",\"Count\":2,\"Tags\":[\"t\"],\"Secret\":\"s2\",\"Computed\":\"z\",\"Never\":\"z\",\"Color\":1,\"Scores\":{\"math\":4},\"NotOptedIn\":\"z\"}");
            Assert.Equal(id, back.ID);
            Assert.Equal("L", back.Label);
            Assert.Equal(2, back.Count);
            Assert.Equal(new[] { "t" }, back.Tags);
            Assert.Equal("s2", back.Secret);
            Assert.Equal("c", back.Computed);
            Assert.Equal("n", back.Never);
            Assert.Equal("x", back.NotOptedIn);
            Assert.Equal(Color.Green, back.Color);
            Assert.Equal(4, back.Scores["MATH"]);
        }

        [Fact]
        public void OptOutWritesPublicMembersAndRequiredMemberMustBePresent()
        {
            var contract = new JsonObjectContract { NameConversion = JsonNameConverter.StrictCamelBack };
            Assert.Equal("{\"name\":\"a\",\"must\":5}", JsonSerializer.ToString(new Plain { Must = 5 }, contract));
            Assert.Equal(7, JsonSerializer.FromString<Plain>("{\"must\":7}", contract).Must);
            Assert.Throws<JsonException>(() => JsonSerializer.FromString<Plain>("{\"name\":\"b\"}", contract));
        }

        [Fact]
        public void DerivedTypesAndDateFormatsFollowTheContract()
        {
            var at = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var drawing = new Drawing { Shapes = new List<Shape> { new Circle { Id = 1, Radius = 2.5 }, new Shape { Id = 2 } }, At = at };
            var contract = new JsonObjectContract { DateTimeFormat = DateTimeFormat.UnixTimeMilliseconds };

            string json = JsonSerializer.ToString(drawing, contract);
            Assert.Equal("{\"Shapes\":[{\"$type\":\"circle\",\"Radius\":2.5,\"Id\":1},{\"Id\":2}],\"At\":1577934245000}", json);

            var back = JsonSerializer.FromString<Drawing>(json, contract);
            Assert.Equal(2.5, Assert.IsType<Circle>(back.Shapes[0]).Radius);
            Assert.IsType<Shape>(back.Shapes[1]);
            Assert.Equal(at, back.At);

            var any = new Dictionary<string, object> { ["shape"] = new Circle { Radius = 1 } };
            var exact = new JsonObjectContract { DerivedTypes = DerivedTypes.ExactMatch };
            Assert.IsType<Circle>(JsonSerializer.FromString<Dictionary<string, object>>(JsonSerializer.ToString(any, exact), exact)["shape"]);
            Assert.IsType<Dictionary<string, object>>(JsonSerializer.FromString<Dictionary<string, object>>(JsonSerializer.ToString(any, exact))["shape"]);
        }

        [Fact]
        public void DictionaryArrayFormatNumbersAndMalformedText()
        {
            var map = new Dictionary<int, string> { [1] = "a" };
            var contract = new JsonObjectContract { DictionaryFormat = DictionaryFormat.Array };
            string json = JsonSerializer.ToString(map, contract);
            Assert.Equal("[{\"key\":1,\"value\":\"a\"}]", json);
            Assert.Equal("a", JsonSerializer.FromString<Dictionary<int, string>>(json)[1]);
            Assert.Equal("a", JsonSerializer.FromString<Dictionary<int, string>>("{\"1\":\"a\"}")[1]);
            Assert.Equal(new[] { 1e-5, -2.5e20 }, JsonSerializer.FromString<double[]>(JsonSerializer.ToString(new[] { 1e-5, -2.5e20 })));

            Assert.Throws<JsonParserException>(() => JsonSerializer.FromString("{\"a\" 1}"));
            Assert.Throws<JsonEndOfStreamException>(() => JsonSerializer.FromString("[\"abc"));
        }

        [Fact]
        public async Task ExponentNumbersWithoutDotOrSignAreRead()
        {
            Assert.Equal(new[] { 1e5, 1.5e3, 2e-1 }, JsonSerializer.FromString<double[]>("[1e5,1.5e3,2E-1]"));
            Assert.Equal(1.5e3, ((List<object>)await JsonSerializer.FromStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes("[1.5e3]"))))[0]);
        }
    }
}
