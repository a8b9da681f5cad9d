using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Galdezo.WindowsApp;
using Xunit;

namespace Galdezo.Tests.WindowsApp
{
    // A bundle read as the Microsoft Store connector reads a download: the bundle's identity, then its
    // application package opened from the bundle and loaded on its own.
    public class WindowsAppTests
    {
        private const string Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";

        private static byte[] Zip(string name, byte[] content, string name2 = null, byte[] content2 = null)
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                using (var stream = zip.CreateEntry(name).Open()) stream.Write(content);
                if (name2 != null) using (var stream = zip.CreateEntry(name2).Open()) stream.Write(content2);
            }
            return memory.ToArray();
        }

        [Fact]
        public void BundleGivesItsFamilyAndItsApplicationPackage()
        {
            byte[] appx = Zip("AppxManifest.xml", Encoding.UTF8.GetBytes(
                "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                "<Identity Name=\"Contoso.Notes\" Publisher=\"" + Publisher + "\" Version=\"1.2.3.4\" ProcessorArchitecture=\"x64\"/>" +
                "<Applications><Application Id=\"App\"/></Applications></Package>"));
            byte[] bundle = Zip("AppxMetadata/AppxBundleManifest.xml", Encoding.UTF8.GetBytes(
                "<Bundle xmlns=\"http://schemas.microsoft.com/appx/2013/bundle\">" +
                "<Identity Name=\"Contoso.Notes\" Publisher=\"" + Publisher + "\" Version=\"1.2.3.4\"/>" +
                "<Packages><Package Type=\"resource\" FileName=\"Notes_scale-200.appx\"/><Package Type=\"application\" FileName=\"Notes_x64.appx\"/></Packages></Bundle>"),
                "Notes_x64.appx", appx);
            string bundlePath = Path.GetTempFileName(), packagePath = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(bundlePath, bundle);
                using (var app = Galdezo.WindowsApp.WindowsApp.Load(bundlePath))
                {
                    Assert.True(app.IsBundle);
                    Assert.Equal("Contoso.Notes_8wekyb3d8bbwe", app.Identity.ToFamilyName());
                    var entry = ((Bundle)app).Manifest.Packages.Single(p => p.Type == PackageType.Application);
                    using (var input = ((Bundle)app).Open(entry.FileName))
                    using (var output = File.Create(packagePath))
                        input.CopyTo(output);
                }
                using (var package = (Package)Galdezo.WindowsApp.WindowsApp.Load(packagePath))
                {
                    Assert.False(package.IsBundle);
                    Assert.Equal("App", package.Manifest.Applications[0].Id);
                    Assert.Equal(ProcessorArchitecture.x64, package.Identity.ProcessorArchitecture);
                    string fullName = package.Identity.ToFullName();
                    Assert.Equal("Contoso.Notes_1.2.3.4_x64__8wekyb3d8bbwe", fullName);
                    var parsed = new Identity(fullName);
                    Assert.True(parsed.IsFullName);
                    Assert.Equal(package.Identity.ToFamilyName(), parsed.ToFamilyName());
                }
            }
            finally
            {
                File.Delete(bundlePath);
                File.Delete(packagePath);
            }
        }
    }
}
