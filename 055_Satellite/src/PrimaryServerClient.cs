/*
 * Acts as the client side of the link to a primary server. Connector, content, ping and info calls
 * are each forwarded as a named RPC request through Remote, with their arguments packed in an
 * object array. A separate Tmb connection opens streamed channels. The info returned by UpdateInfo
 * is cached, so ServerName stays null until UpdateInfo has run.
 */
using Galdezo.Json.Rpc;
using Galdezo.Satellite.BLL;
using Galdezo.Satellite.BLL.Rpc;
using Galdezo.Satellite.RPC;
using Galdezo.Server.Connector;
using Galdezo.Tmb;
using System;
using System.Collections.Generic;
using System.IO;

internal class PrimaryServerClient : RpcServer, IPrimaryServerConnectors, IPrimaryServerContent, IPrimaryServer
{
    private readonly Guid m_ZoneID;

    private ServerInformation m_Info;

    private readonly TmbConnection m_TmbConnection;

    /// <summary>
    /// These are explicit interface implementations, reachable only through the Connectors and
    /// Content properties or an interface cast.
    /// </summary>
    ConnectorConfiguration IPrimaryServerConnectors.GetConfiguration(ConnectorContext context)
    {
        return Remote.Request<ConnectorConfiguration>("Connector_GetConfiguration",
            new object[]
            {
                context
            }
        );
    }

    #region AccessToken

    string IPrimaryServerConnectors.CreateAccessToken(ConnectorContext context, Guid uniqueID, int maxAge)
    {
        return Remote.Request<string>("Connector_CreateAccessToken",
            new object[]
            {
                context,
                uniqueID,
                maxAge,
            }
        );
    }

    #endregion

    #region Content

    Galdezo.Satellite.RPC.Content IPrimaryServerContent.Get(Guid contentID)
    {
        return Remote.Request<Galdezo.Satellite.RPC.Content>("Content_Get",
            new object[]
            {
                contentID
            }
        );
    }

    /// <summary>
    /// The whole collection goes as one argument, so a single round trip covers every ID.
    /// </summary>
    IEnumerable<ContentSync> IPrimaryServerContent.Sync(ICollection<Guid> contentIDs)
    {
        return Remote.Request<IEnumerable<ContentSync>>("Content_Sync",
            new object[]
            {
                contentIDs
            }
        );
    }

    #endregion

    private TmbConnection Connection
    {
        get { return m_TmbConnection; }
    }

    /// <summary>
    /// The registry is created with the instance and never replaced, so all callers share one
    /// registry.
    /// </summary>
    internal ChannelRegistry State
    { get { return m_ChannelRegistry; } }

    internal string ServerName
    {
        get { return m_Info?.Name; }
    }

    internal Zone Zone
    {
        // The zone is looked up in the database on every read, using the zone ID fixed at
        // construction.
        get { return Database.Zones.Get(EnvironmentContext.System, m_ZoneID); }
    }

    /// <summary>
    /// Returns this instance typed as the interface, which exposes the explicitly implemented
    /// methods.
    /// </summary>
    internal IPrimaryServerConnectors Connectors
    {
        get { return this; }
    }
    internal IPrimaryServerContent Content
    { get { return this; } }

    readonly ChannelRegistry m_ChannelRegistry = new ChannelRegistry();

    internal PrimaryServerClient(RpcClient rpc, TmbConnection tmb, Guid zoneID) : base(rpc)
    {
        m_TmbConnection = tmb;
        m_ZoneID = zoneID;
    }

    #region Tmb

    internal Stream OpenChannel(string channel, string username)
    {
        // Passes 100 as the third argument. If GetChannel returns null, the result is null instead
        // of a stream.
        return Connection.GetChannel(channel, username, 100)?.Stream;
    }

    #endregion

    #region Rpc

    public string Ping(string message)
    {
        return Remote.Request<string>("Ping",
            new object[]
            {
                message
            }
        );
    }

    /// <summary>
    /// Sends the local info and keeps the server's reply as the current info, which ServerName then
    /// reads.
    /// </summary>
    public ServerInformation UpdateInfo(ServerInformation info)
    {
        ServerInformation remoteInfo = Remote.Request<ServerInformation>("UpdateInfo",
            new object[]
            {
                info
            }
        );
        ServerInformation localInfo = remoteInfo;
        m_Info = remoteInfo;
        return localInfo;
    }

    #endregion
}
