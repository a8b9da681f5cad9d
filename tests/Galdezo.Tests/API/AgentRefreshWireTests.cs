using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;
using FaultCode = Galdezo.API.Common.FaultCode;
using Xunit;

namespace Galdezo.Tests.API
{
    using Agent = Galdezo.API.Server.V2.Agent;

    // The agent's V2 client (ServerZone over HTTP) against a server end that reads and writes
    // as the server's refresh handler does: JsonSerializer with the default contract.
    public class AgentRefreshWireTests
    {
        [Fact]
        public void RefreshRequestAndResponseKeepTheirFields()
        {
            var (listener, zone) = Loopback.Listen();
            using (listener)
            {
                Agent.RefreshRequest received = null;
                string path = null;
                Guid sessionId = Guid.NewGuid(), packageId = Guid.NewGuid(), snapshotId = Guid.NewGuid();
                var server = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    path = context.Request.Url.AbsolutePath;
                    received = JsonSerializer.FromStream<Agent.RefreshRequest>(context.Request.InputStream);
                    var package = new Package3
                    {
                        id = packageId,
                        name = "Notepad",
                        type = "Launch",
                        version = new PackageVersion3 { id = snapshotId, version = 4, name = "4.0" },
                        stage = PackageSnapshotStage.Production,
                        variables = new VariableSet(),
                    };
                    package.variables.variables.Add(new Variable { Key = "APPDIR", Value = "C:\\Apps", sensitive = true });
                    var response = new Agent.RefreshResponse { version = new System.Version(6, 2, 3, 4), packages3 = new List<Package3> { package } };
                    using (var output = context.Response.OutputStream)
                        JsonSerializer.ToStream(response, output);
                });

                var result = Agent.Refresh(new ApiContext(zone), new Agent.RefreshRequest
                {
                    version = new System.Version(6, 1, 10466, 1851),
                    flags = Agent.RefreshFlags.UserPackages | Agent.RefreshFlags.DeviceEvents,
                    user = new Agent.RefreshUserRequest { sessionId = sessionId, platformUsername = "alice" },
                });
                server.Wait();

                Assert.Equal("/agent/refresh", path);
                Assert.Equal(new System.Version(6, 1, 10466, 1851), received.version);
                Assert.Equal(Agent.RefreshFlags.UserPackages | Agent.RefreshFlags.DeviceEvents, received.flags);
                Assert.Equal(sessionId, received.user.sessionId);
                Assert.Equal("alice", received.user.platformUsername);

                Assert.Equal(new System.Version(6, 2, 3, 4), result.version);
                var read = Assert.Single(result.packages3);
                Assert.Equal(packageId, read.id);
                Assert.Equal("Notepad", read.name);
                Assert.Equal(snapshotId, read.version.id);
                Assert.Equal(4, read.version.version);
                Assert.Equal(PackageSnapshotStage.Production, read.stage);
                var variable = Assert.Single(read.variables.variables);
                Assert.Equal("APPDIR", variable.Key);
                Assert.Equal("C:\\Apps", variable.Value);
                Assert.True(variable.sensitive);
            }
        }

        [Fact]
        public void ServerFaultComesBackAsFaultException()
        {
            var (listener, zone) = Loopback.Listen();
            using (listener)
            {
                var server = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var response = new Agent.LogoutResponse { fault = new ResponseFault(FaultCode.AccessDenied, "Agent version is not supported.") };
                    using (var output = context.Response.OutputStream)
                        JsonSerializer.ToStream(response, output);
                });

                var fault = Assert.Throws<FaultException>(() => Agent.Logout(new ApiContext(zone), new Agent.LogoutRequest { sessionId = Guid.NewGuid() }));
                server.Wait();

                Assert.Equal(FaultCode.AccessDenied, fault.Code);
                Assert.Equal("Agent version is not supported.", fault.Message);
            }
        }
    }
}
