using System;
using System.IO;
using System.Text;
using Galdezo.Vfs;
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
    }
}
