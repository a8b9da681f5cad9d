using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Agent.Config;
using Xunit;

namespace Galdezo.Tests.Agent
{
    public class AgentConfigTests
    {
        // The run's configuration folder (TestSettings).
        private static readonly string home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        static AgentConfigTests()
        {
            Configuration.Load(ConfigurationType.Device);
            Configuration.Load(ConfigurationType.User);
        }

        [Fact]
        public void UserHostSettingsAreSavedAndReadBack()
        {
            Configuration.UserHost.Launcher.X = 40;
            Configuration.UserHost.Launcher.Width = 800;
            Configuration.UserHost.AddTrustedZone("https://127.0.0.1");
            Configuration.Save(ConfigurationType.User);
            Assert.StartsWith(home, Configuration.UserHostConfigPath);

            Configuration.UserHost.Launcher.X = 1;
            Configuration.Load(ConfigurationType.User);

            Assert.Equal(40, Configuration.UserHost.Launcher.X);
            Assert.Equal(800, Configuration.UserHost.Launcher.Width);
            Assert.Equal(new[] { "https://127.0.0.1" }, Configuration.UserHost.TrustedZones);
            Configuration.UserHost.AddTrustedZone("https://localhost");
            Assert.Equal(2, Configuration.UserHost.TrustedZones.Count());
        }

        [Fact]
        public void ZoneSettingsFromTheServerApplyOverTheDefaults()
        {
            Configuration.Update(new Dictionary<string, object>
            {
                ["refresh"] = new Dictionary<string, object> { ["interval"] = 60 },
                ["events"] = new Dictionary<string, object> { ["enabled"] = false }
            });

            Assert.Equal(60, Configuration.Zone.Refresh.Interval);
            Assert.False(Configuration.Zone.Events.Enabled);
            Assert.True(Configuration.Zone.Refresh.Manual);
        }
    }
}
