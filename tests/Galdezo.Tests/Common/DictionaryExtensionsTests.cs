using System.Collections.Generic;
using Galdezo.Common;
using Xunit;

namespace Galdezo.Tests.Common
{
    public class DictionaryExtensionsTests
    {
        [Fact]
        public void PathThroughANonDictionaryValueIsNotFound()
        {
            var dictionary = new Dictionary<string, object> { ["a"] = "text" };

            Assert.False(dictionary.TryGetPath("a/b", out string item));
            Assert.Null(item);
            Assert.Equal("none", dictionary.GetPath("a/b", "none"));
        }
    }
}
