using System.IO;
using Galdezo.Ini;
using Xunit;

namespace Galdezo.Tests.Ini
{
    public class IniFileTests
    {
        [Fact]
        public void ParsesSectionsKeysAndCommentsAndSavesEdits()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.ini");
            File.WriteAllLines(path, new[] { "; comment", "[InternetShortcut]", "  URL=https://host/?a=b  ", "Flag", "", "[Other]", "x=1" });

            var ini = IniFile.Create(path);
            Assert.Equal("https://host/?a=b", ini.GetValue("internetshortcut", "url"));
            Assert.Equal("", ini.GetValue("InternetShortcut", "Flag"));
            Assert.Null(ini.GetValue("InternetShortcut", "; comment"));
            Assert.False(ini.SetValue("Missing", "k", "v"));

            ini.SetValue("Other", "x", "2");
            Assert.True(ini.RemoveKey("InternetShortcut", "URL", "HTTPS://HOST/?A=B"));
            ini.Save(path);

            var again = IniFile.Create(path);
            Assert.Equal("2", again.GetValue("Other", "x"));
            Assert.False(again.ContainsKey("InternetShortcut", "URL"));
            Assert.True(again.ContainsKey("InternetShortcut", "Flag"));
        }
    }
}
