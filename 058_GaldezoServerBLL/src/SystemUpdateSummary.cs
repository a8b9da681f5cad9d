using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Channels are built only through the internal constructor, so callers outside this assembly
    /// cannot create new ones.
    /// </summary>
    [RestResource]
    public class SystemUpdateChannel
    {
        /// <summary>
        /// Derived from Name in the constructor and has no other setter use shown here.
        /// </summary>
        [RestProperty]
        public string ID { get; internal set; }

        [RestProperty]
        public string Name { get; internal set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned separately.
        /// </summary>
        [RestProperty]
        public string Description { get; internal set; }

        //////////////////////////////////////////////////////////////////////////////////////////
        // METHODS ///////////////////////////////////////////////////////////////////////////////

        internal SystemUpdateChannel(string name)
        {
            // ID is the lower-cased name, so names differing only in case map to the same ID; name
            // must not be null or the constructor throws.
            ID = name.ToLower();
            // Name keeps the original casing for display, while ID is the normalized key.
            Name = name;
        }
    }

    /// <summary>
    /// Holds the update state of one server in the infrastructure; one entry per server is added to
    /// SystemUpdateSummary.Servers.
    /// </summary>
    [RestResource]
    public class SystemUpdateServer
    {
        /// <summary>
        /// Get server ID
        /// </summary>
        [RestProperty]
        public Guid ID { get; internal set; }

        /// <summary>
        /// If we are connected, this shows what type of connection we have
        /// </summary>
        [RestProperty]
        public ServerType Type { get; internal set; }

        /// <summary>
        /// Get server name
        /// </summary>
        [RestProperty]
        public string Name { get; internal set; }

        /// <summary>
        /// This server is in maintenance mode
        /// </summary>
        [RestProperty]
        public bool Maintenance { get; internal set; }

        /// <summary>
        /// This is the console server
        /// </summary>
        [RestProperty]
        public bool LocalServer { get; internal set; }

        /// <summary>
        /// Get server version
        /// </summary>
        [RestProperty]
        public Version Version { get; internal set; }

        /// <summary>
        /// Server update status
        /// </summary>
        [RestProperty]
        public SystemUpdateServerStatus Status { get; internal set; }

        /// <summary>
        /// Upgrade progress.
        /// </summary>
        [RestProperty]
        public int Progress { get; internal set; }

        /// <summary>
        /// Upgrade result
        /// </summary>
        [RestProperty]
        public Dictionary<String, Object> Result { get; internal set; }
    }

    /// <summary>
    /// All setters are internal, so REST clients can only read this summary; values are filled in
    /// by code within this assembly.
    /// </summary>
    [RestResource]
    public class SystemUpdateSummary
    {
        /// <summary>
        /// Next update task
        /// </summary>
        [RestProperty]
        public ScheduledTask ScheduledTask { get; internal set; }

        /// <summary>
        /// The date/time the udpate data was fetched from the update server.
        /// </summary>
        [RestProperty]
        public DateTime? RefreshedAt { get; internal set; }

        /// <summary>
        /// Default update channel to use.
        /// </summary>
        [RestProperty]
        public string Channel { get; internal set; }

        /// <summary>
        /// Current server status
        /// </summary>
        [RestProperty]
        public SystemUpdateServerStatus Status { get; internal set; }

        /// <summary>
        /// Get version number of current installation
        /// </summary>
        [RestProperty]
        public Version Current { get; internal set; }

        /// <summary>
        /// Get base instance version
        /// </summary>
        [RestProperty]
        public Version Baseline { get; internal set; }

        /// <summary>
        /// Get latest quality version
        /// </summary>
        [RestProperty]
        public SystemUpdate LatestQuality { get; internal set; }

        /// <summary>
        /// Get latest feature version
        /// </summary>
        [RestProperty]
        public SystemUpdate LatestFeature { get; internal set; }

        /// <summary>
        /// Get latest version as per channel configuration
        /// </summary>
        [RestProperty]
        public SystemUpdate Latest { get; internal set; }

        /// <summary>
        /// List of informations for other servers in the infrastructure
        /// </summary>
        [RestProperty]
        public List<SystemUpdateServer> Servers { get; } = new List<SystemUpdateServer>(4);
    }
}
