using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;
using Galdezo.Server.Connector;
using Stubs.CitrixStoreFront;
using Xunit;
using Provider = Galdezo.Server.Connector.CitrixStoreFront.Provider;

namespace Galdezo.Tests.Connectors
{
    public class CitrixStoreFrontTests
    {
        [Fact]
        public void SyncBringsTheStoresResourcesAsLaunchPackages()
        {
            var icon = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
            using (var store = new StoreFront(new[]
            {
                new StoreFront.Item { Id = "Farm.Notepad", Name = "Notepad", Type = "Citrix.MPS.App.Farm.Notepad", IconPath = "Resources/Icon/notepad.png", Icon = icon },
                new StoreFront.Item { Id = "Farm.Desktop", Name = "Office Desktop", Type = "Citrix.MPS.Desktop" }
            }))
            {
                var provider = new Provider();
                provider.Initialize(JsonSerializer.FromJSON(provider.ConfigType, new Dictionary<string, object>
                {
                    ["url"] = store.Url.ToString(),
                    ["username"] = @"CORP\alice",
                    ["password"] = "secret"
                }));
                var context = new ConnectorContext();

                var syncs = provider.Updates(context, new PackageSync[0], SynchronizeFlags.New).ToList();

                Assert.All(syncs, s => Assert.Equal(ResourceSyncType.New, s.Type));
                Assert.Equal(new[] { "Notepad", "Office Desktop" }, syncs.Select(s => s.Resource.Name).OrderBy(n => n));

                var package = provider.Create(context, "Farm.Notepad", new Setting[0]);

                Assert.Equal(icon, package.Icon);
                var launch = package.Version.ActionSets.Single().Actions.Single();
                Assert.Equal(store.Url + "#/launch/Farm.Notepad", launch.Settings["url"]);
            }
        }
    }
}
