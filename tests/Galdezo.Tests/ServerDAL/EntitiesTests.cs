using System;
using Galdezo.Cache;
using Galdezo.Server.DAL;
using Xunit;

namespace Galdezo.Tests.ServerDAL
{
    /// <summary>The entity index of Galdezo.Server.DAL (074): which kind of entity an id is.</summary>
    [Collection("Database")]
    public sealed class EntitiesTests : IClassFixture<ServerDatabase>
    {
        [Fact]
        public void Get_FindsTheKindOfAnIdByItsTable()
        {
            Assert.Equal((byte)3, Entities.Get(ServerDatabase.ZoneId, CacheBehavior.Bypass).Type);
            Assert.Equal((byte)2, Entities.Get(ServerDatabase.ServerId, CacheBehavior.Bypass).Type);
            Assert.Null(Entities.Get(Guid.NewGuid(), CacheBehavior.Bypass));

            var deployment = new Package { Parent = ServerDatabase.ZoneId, Name = "rollout", Type = PackageType.Deployment, Enabled = true };
            Packages.Add(deployment);
            Assert.Equal((byte)28, Entities.Get(deployment.ID, CacheBehavior.Bypass).Type);
            Assert.True(Packages.Remove(deployment.ID));
        }
    }
}
