using System.Collections.Generic;
using System.Linq;
using Galdezo.Agent.Shared;
using Xunit;

namespace Galdezo.Tests.Agent
{
    public class VariableSetTests
    {
        [Fact]
        public void SensitiveValuesAreMaskedAndOnlyChangesAreHandedBack()
        {
            var before = new VariableSet(new Dictionary<string, string> { ["package.id"] = "1", ["user"] = "ann" });
            var after = new VariableSet(before);
            after.Set("secret", "pa55", true);
            after.Set("user", "bob");

            Assert.Equal("pa55", after.Get("secret", sensitive: true));
            Assert.NotEqual("pa55", after.Get("secret"));
            Assert.False(after.ToJson(false).ContainsKey("secret"));
            Assert.NotEqual("pa55", after.ToJson(true)["secret"]);

            var delta = VariableSet.Delta(before, after).ToList().Select(v => v.ID).OrderBy(v => v);
            Assert.Equal(new[] { "secret", "user" }, delta);
            Assert.Equal("1", before.Get("package.id"));
            Assert.Equal("ann", before.Get("user"));
        }
    }
}
