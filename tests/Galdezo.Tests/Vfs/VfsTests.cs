using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Vfs;
using Galdezo.WebServer;
using Xunit;

namespace Galdezo.Tests.Vfs
{
    public class VfsTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "vfs-" + Guid.NewGuid().ToString("N"));

        public VfsTests() => Directory.CreateDirectory(root);

        public void Dispose() => Directory.Delete(root, true);

        private string Make(string relative, string text, DateTime? modified = null)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (modified != null) File.SetLastWriteTimeUtc(path, modified.Value);
            return path;
        }

        [Fact]
        public void DirectoryCopyTakesTheTreeOrTheFilteredEntries()
        {
            Make("src/a.txt", "a");
            Make("src/b.log", "b");
            Make("src/sub/c.txt", "c");

            using (var source = VfsDirectory.Open(Path.Combine(root, "src")))
            {
                source.CopyTo(VfsDirectory.Open(Path.Combine(root, "all")), CopyPolicy.Always);
                source.CopyTo(VfsDirectory.Open(Path.Combine(root, "txt")), "*.txt", CopyPolicy.Always);
            }

            Assert.Equal("c", File.ReadAllText(Path.Combine(root, "all/sub/c.txt")));
            Assert.True(File.Exists(Path.Combine(root, "all/b.log")));
            Assert.True(File.Exists(Path.Combine(root, "txt/a.txt")));
            Assert.False(File.Exists(Path.Combine(root, "txt/b.log")));
            Assert.False(Directory.Exists(Path.Combine(root, "txt/sub")));
        }

        [Theory]
        [InlineData(CopyPolicy.Always, true, "new")]
        [InlineData(CopyPolicy.Newer, true, "old")]      // target is newer: kept
        [InlineData(CopyPolicy.Newer, false, "new")]     // target is older: replaced
        [InlineData(CopyPolicy.Different, true, "new")]  // size differs: replaced
        [InlineData(CopyPolicy.DoesNotExist, true, "old")]
        [InlineData(CopyPolicy.Exists, false, null)]     // target missing: not created
        public void CopyPolicyDecidesWhetherAFileIsCopied(CopyPolicy policy, bool targetNewer, string expected)
        {
            var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var source = Make("s/file.txt", "new", time);
            var target = Path.Combine(root, "t/file.txt");
            if (policy != CopyPolicy.Exists)
                Make("t/file.txt", policy == CopyPolicy.Different ? "old!" : "old", targetNewer ? time.AddDays(1) : time.AddDays(-1));
            else
                Directory.CreateDirectory(Path.GetDirectoryName(target));

            VfsFile.Open(source).CopyTo(VfsFile.Open(target), policy);

            Assert.Equal(expected, File.Exists(target) ? File.ReadAllText(target) : null);
        }

        [Fact]
        public void WriteTextReplacesTheContentAndReadTextKeepsTheEncoding()
        {
            var file = VfsFile.Open(Make("edit.txt", "a much longer first content"));

            file.WriteText("short é", new UTF8Encoding(true));
            Encoding encoding = Encoding.ASCII;
            var text = VfsFile.Open(Path.Combine(root, "edit.txt")).ReadText(ref encoding);

            Assert.Equal("short é", text);
            Assert.Equal(Encoding.UTF8.WebName, encoding.WebName);
        }
            [Fact]
        public void MoveAndCopyOntoAnEntryOfAnotherKindKeepIt()
        {
            var file = VfsFile.Open(Make("f.txt", "f"));
            var dirPath = Path.GetDirectoryName(Make("d/keep.txt", "keep"));
            var dir = VfsDirectory.Open(dirPath);

            Assert.Throws<NotSupportedException>(() => file.MoveTo(dir, true));
            Assert.Throws<NotSupportedException>(() => file.CopyTo(dir, CopyPolicy.Always));
            Assert.Throws<NotSupportedException>(() => dir.MoveTo(file, true));

            Assert.Equal("keep", File.ReadAllText(Path.Combine(dirPath, "keep.txt")));
            Assert.Equal("f", File.ReadAllText(Path.Combine(root, "f.txt")));
        }

        private static Loopback.Handler ListingHandler() => new Loopback.Handler("/dir/", async httpContext =>
        {
            using Stream output = httpContext.Response.OutputStream;
            if (httpContext.Request.RawUrl == "/dir/")
                await output.WriteAsync(Encoding.UTF8.GetBytes("<html><body><a href=\"a.txt\">a.txt</a></body></html>"));
        });

        [Fact]
        public async Task HttpDirectoryRefreshListsEachEntryOnce()
        {
            var (listener, http) = await Loopback.StartAsync(ListingHandler());
            try
            {
                var directory = VfsDirectory.Open(new Uri(http.BaseAddress, "dir/"));
                await Task.Run(directory.Refresh);

                var names = await Task.Run(() => directory.GetEntries().Select(e => e.Name).ToList());
                Assert.Equal(new[] { "a.txt" }, names);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
