using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Galdezo.Tests.PList
{
    public class PListTests
    {
        private const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE plist PUBLIC \"-//Apple//DTD PLIST 1.0//EN\" \"http://www.apple.com/DTDs/PropertyList-1.0.dtd\">\n" +
            "<plist version=\"1.0\"><dict>\n  <key>CFBundleIdentifier</key><string>com.example.app</string>\n  <key>Count</key><integer>-42</integer>\n" +
            "  <key>Ratio</key><real>0.5</real>\n  <key>Enabled</key><true/>\n  <key>Empty</key><string/>\n  <key>When</key><date>2020-01-02T03:04:05Z</date>\n" +
            "  <key>Blob</key><data>AQID</data>\n  <key>Items</key><array><string>a</string><dict><key>x</key><false/></dict></array>\n</dict></plist>";

        [Fact]
        public void XmlParsesAndRoundTripsThroughBinary()
        {
            var plist = Galdezo.PList.PList.Parse(new MemoryStream(Encoding.UTF8.GetBytes(Xml)));
            Assert.Equal(Galdezo.PList.PListType.Xml, plist.Type);
            AssertContent(plist);

            var binary = new MemoryStream();
            plist.WriteBinary(binary);
            var again = Galdezo.PList.PList.Parse(binary);
            Assert.Equal(Galdezo.PList.PListType.Binary, again.Type);
            AssertContent(again);

            var xml = new MemoryStream();
            again.WriteXml(xml);
            AssertContent(Galdezo.PList.PList.Parse(xml));
        }

        [Fact]
        public void BinaryKeepsUnsignedValuesAboveLongMax()
        {
            var plist = new Galdezo.PList.PList { ["Big"] = ulong.MaxValue };
            var binary = new MemoryStream();
            plist.WriteBinary(binary);

            var again = Galdezo.PList.PList.Parse(binary);
            Assert.Equal(new System.Numerics.BigInteger(ulong.MaxValue), again["Big"]);
        }

        private static void AssertContent(Galdezo.PList.PList plist)
        {
            Assert.Equal("com.example.app", plist["CFBundleIdentifier"]);
            Assert.Equal(-42L, plist["Count"]);
            Assert.Equal(0.5, plist["Ratio"]);
            Assert.Equal(true, plist["Enabled"]);
            Assert.Equal("", plist["Empty"]);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), ((DateTime)plist["When"]).ToUniversalTime());
            Assert.Equal(new byte[] { 1, 2, 3 }, plist["Blob"]);
            var items = Assert.IsType<List<object>>(plist["Items"]);
            Assert.Equal("a", items[0]);
            Assert.Equal(false, Assert.IsAssignableFrom<Dictionary<string, object>>(items[1])["x"]);
        }
    }
}
