/*
 * Data shapes exchanged over RPC: a server's identity and settings, a connector's stored
 * configuration, and content descriptors, whose sync variant adds an operation and an optional
 * direct URL. The JSON attributes make content members serialized unless opted out and drop empty
 * optional members from the output.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Satellite.RPC {
    public class ServerInformation {
        public Guid ID { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public string FQDN { get; set; }
        public string IP { get; set; }
        public string URL { get; set; }

        [Json.JsonProperty(Ignore=Json.IgnoreCondition.WhenEmpty)]
        public Dictionary<string, object> Settings { get; set; }
    }

    public class ConnectorConfiguration {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Carried as an integer; the connector entity casts its stored direction value to
        /// ConnectorDirection.
        /// </summary>
        public int Direction { get; set; }
        public ulong Version { get; set; }
        public Dictionary<string, object> Settings { get; set; }
    }

    [Json.JsonObject( MemberSerialization=Json.MemberSerialization.OptOut )]
    public class ContentSync : Content {
        /// <summary>
        /// Has no ignore condition, so the operation is written even when it holds its default
        /// value.
        /// </summary>
        public ContentOperation Operation { get; set; }

        /// <summary>
        /// Represents an optional URL to allow direct access of the content.
        /// </summary>
        public string DirectAccessUri { get; set; }
    }

    [Json.JsonObject( MemberSerialization=Json.MemberSerialization.OptOut )]
    public class Content {
        /// <summary>
        /// Represents the unique identifier of the resource on the client side.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// These metadata members are left out of the JSON when empty, so a descriptor may carry
        /// only its ID.
        /// </summary>
        [Json.JsonProperty( Ignore=Json.IgnoreCondition.WhenEmpty )]
        public string Filename { get; set; }
        [Json.JsonProperty( Ignore = Json.IgnoreCondition.WhenEmpty )]
        public DateTime? Modified { get; set; }
        [Json.JsonProperty( Ignore = Json.IgnoreCondition.WhenEmpty )]
        public long? Size { get; set; }
        [Json.JsonProperty( Ignore = Json.IgnoreCondition.WhenEmpty )]
        public string Hash { get; set; }
    }
}
