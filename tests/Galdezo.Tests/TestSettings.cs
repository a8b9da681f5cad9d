using System;
using System.IO;
using System.Runtime.CompilerServices;

// The tests share process-wide state (the log targets, the DAL's connection) and pick free loopback ports:
// they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Galdezo.Tests
{
    internal static class TestSettings
    {
        // The agent's user configuration lives under the user's configuration folder: a temporary one for the run.
        [ModuleInitializer]
        internal static void Initialize()
        {
            string home = Path.Combine(Path.GetTempPath(), "galdezo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }
    }
}
