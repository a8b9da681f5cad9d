using System.IO;
using Galdezo.Logger;
using Xunit;

namespace Galdezo.Tests.Logger
{
    public class LogManagerTests
    {
        [Fact]
        public void FileTargetRotatesAndKeepsOnlyRotateCountFiles()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(dir, "server.log");
            LogManager.Add(path, LogLevel.Warning, false, false, 2, 64);

            for (int i = 0; i < 12; i++)
                LogManager.Write(LogLevel.Error, "line {0} of the rotation test", i);
            LogManager.Write(LogLevel.Debug, "below the level: not written");

            Assert.True(File.Exists(path + ".1"));
            Assert.True(File.Exists(path + ".2"));
            Assert.False(File.Exists(path + ".3"));
            string all = File.ReadAllText(path) + File.ReadAllText(path + ".1");
            Assert.Contains("line 11 of the rotation test", all);
            Assert.DoesNotContain("below the level", all);
            Assert.True(LogManager.HasLogLevel(LogLevel.Warning));
        }
    }
}
