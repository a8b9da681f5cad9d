using System;
using System.IO;
using System.Linq;
using Galdezo.Deploy;
using Galdezo.Deploy.FileSystem.Filters;
using Xunit;

using FilterOperator = Galdezo.Agent.Shared.FilterOperator;
using VariableSet = Galdezo.Agent.Shared.VariableSet;

namespace Galdezo.Tests.Deploy
{
    public class FilterAndRegistryTests
    {
        static FilterAndRegistryTests() => PluginSystem.LoadPlugin(typeof(PathExists).Assembly);

        private static bool Match(string type, object data, FilterOperator op, string value)
        {
            var filter = new Filter { type = type, @operator = op, value = value };
            return FilterHandlers.Get(filter).Match(new DeployContext("http://127.0.0.1/zone"), filter, data, new VariableSet(), new ExecuteContext());
        }

        [Fact]
        public void FiltersCompareTheirResultByOperator()
        {
            var here = typeof(object).Assembly.Location;
            Assert.True(Match("PathExists", new PathExists.Data { path = here }, FilterOperator.Equal, "true"));
            Assert.True(Match("PathExists", new PathExists.Data { path = here + ".missing" }, FilterOperator.Equal, "False"));

            // Versions compare on the components the value names, or against a min-max range.
            var major = Environment.Version.Major;
            var file = new FileVersion.Data { path = here };
            Assert.True(Match("FileVersion", file, FilterOperator.Equal, major.ToString()));
            Assert.True(Match("FileVersion", file, FilterOperator.GreaterThan, (major - 1) + ".9"));
            Assert.False(Match("FileVersion", file, FilterOperator.LessThan, major.ToString()));
            Assert.True(Match("FileVersion", file, FilterOperator.Equal, major + ".0-" + major + ".999"));
            Assert.True(Match("FileVersion", file, FilterOperator.NotEqual, "1-" + (major - 1)));

            // No result: only the negative operators match.
            var missing = new FileVersion.Data { path = here + ".missing" };
            Assert.False(Match("FileVersion", missing, FilterOperator.Equal, major.ToString()));
            Assert.True(Match("FileVersion", missing, FilterOperator.NotEqual, major.ToString()));
        }

        [Fact]
        public void RegFileParserReadsKeysValuesAndRemovals()
        {
            var text = "Windows Registry Editor Version 5.00\r\n\r\n" +
                "[HKEY_CURRENT_USER\\Software\\Test]\r\n" +
                "@=\"default\"\r\n" +
                "\"Path\"=\"C:\\\\Program Files\\\\\\\"App\\\"\"\r\n" +
                "\"Count\"=dword:0000002a\r\n" +
                "\"Bytes\"=hex:01,02,ff\r\n" +
                "\"Names\"=hex(7):61,00,00,00,62,00,00,00,00,00\r\n" +
                "\"Gone\"=-\r\n\r\n" +
                "[-HKEY_CURRENT_USER\\Software\\Old]\r\n";

            var keys = RegFileParser.FromText(text).Definitions.ToList();

            Assert.Equal(2, keys.Count);
            var key = keys[0];
            Assert.Equal(EntryAction.ADD, key.Action);
            Assert.Equal("HKEY_CURRENT_USER\\Software\\Test", key.KeyPath);
            Assert.Equal("default", key.DefaultEntry.Data);
            Assert.Equal(EntryValueType.REG_SZ, key.Values["path"].ValueKind);
            Assert.Equal("C:\\Program Files\\\"App\"", key.Values["Path"].Data);
            Assert.Equal(42, key.Values["Count"].Data);
            Assert.Equal(new byte[] { 1, 2, 255 }, key.Values["Bytes"].Data);
            Assert.Equal(EntryValueType.REG_MULTI_SZ, key.Values["Names"].ValueKind);
            Assert.Equal(new[] { "a", "b" }, ((string[])key.Values["Names"].Data).Take(2));
            Assert.Equal(EntryAction.REMOVE, key.Values["Gone"].Action);

            Assert.Equal(EntryAction.REMOVE, keys[1].Action);
            Assert.Equal("HKEY_CURRENT_USER\\Software\\Old", keys[1].KeyPath);

            Assert.Throws<InvalidDataException>(() => RegFileParser.FromText("[HKEY_CURRENT_USER\\Software\\Test]\r\n"));
        }
    }
}
