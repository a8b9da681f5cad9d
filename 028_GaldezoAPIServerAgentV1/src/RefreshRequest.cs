/*
 * Gathers what an agent reports in one refresh: agent type and version, flags, and optional zone,
 * device, user, registration and inventory sections plus a list of events. DeviceInfo lists a
 * PackageDelta per package, and UserInfo carries session, credentials, token and platform details.
 * RegistrationInfo carries the values that go with the chosen RegistrationType.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RefreshRequest
    {
        /// <summary>
        /// Defaults to AgentType.Windows, so any other agent type must set Type explicitly.
        /// </summary>
        [JsonProperty(Name = "type")]
        public AgentType Type { get; set; } = AgentType.Windows;

        [JsonProperty(Name = "version")]
        public System.Version Version { get; set; }

        [JsonProperty(Name = "flags", Ignore = IgnoreCondition.WhenEmpty)]
        public RefreshFlags Flags { get; set; }

        [JsonProperty(Name = "zone", Ignore = IgnoreCondition.WhenNull)]
        public ZoneInfo Zone { get; set; }

        [JsonProperty(Name = "device", Ignore = IgnoreCondition.WhenNull)]
        public DeviceInfo Device { get; set; }

        [JsonProperty(Name = "user", Ignore = IgnoreCondition.WhenNull)]
        public UserInfo User { get; set; }

        /// <summary>
        /// Wire name is "register" rather than the property name.
        /// </summary>
        [JsonProperty(Name = "register", Ignore = IgnoreCondition.WhenNull)]
        public RegistrationInfo Registration { get; set; }

        [JsonProperty(Name = "inventory", Ignore = IgnoreCondition.WhenNull)]
        public Inventory Inventory { get; set; }

        /// <summary>
        /// Events go out under the wire name "messages"; the list is created here and filled in
        /// place because its setter is private.
        /// </summary>
        [JsonProperty(Name = "messages", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Event> Events { get; private set; } = new List<Event>();

        /// <summary>
        /// Every string member may be left null, and Type chooses among User, Credentials,
        /// Certificate, CertificateEnrollment and AgentAuthToken.
        /// </summary>
        public class RegistrationInfo
        {
            [JsonProperty(Name = "type", Ignore = IgnoreCondition.WhenEmpty)]
            public RegistrationType Type { get; set; }

            [JsonProperty(Name = "username", Ignore = IgnoreCondition.WhenNull)]
            public string UserName { get; set; }

            [JsonProperty(Name = "password", Ignore = IgnoreCondition.WhenNull)]
            public string Password { get; set; }

            [JsonProperty(Name = "certificate", Ignore = IgnoreCondition.WhenNull)]
            public string Certificate { get; set; }

            [JsonProperty(Name = "authToken", Ignore = IgnoreCondition.WhenNull)]
            public string AgentAuthToken { get; set; }

            [JsonProperty(Name = "authRegistration", Ignore = IgnoreCondition.WhenNull)]
            public string AgentAuthRegistration { get; set; }
        }

        public class ZoneInfo
        {
            [JsonProperty(Name = "id")]
            public Guid ID { get; set; }
        }

        public class DeviceInfo
        {
            [JsonProperty(Name = "id")]
            public Guid ID { get; set; }

            /// <summary>
            /// Each entry gives one package's ID and ETag and those of its snapshots; the list
            /// starts empty and is filled in place.
            /// </summary>
            [JsonProperty(Name = "packages", Ignore = IgnoreCondition.WhenEmpty)]
            public List<PackageDelta> Packages { get; private set; } = new List<PackageDelta>();
        }

        public class UserInfo
        {
            /// <summary>
            /// Nullable so that an absent session differs from Guid.Empty; PlatformSession is an
            /// int? for the same reason.
            /// </summary>
            [JsonProperty(Name = "sessionId", Ignore = IgnoreCondition.WhenNull)]
            public Guid? Session { get; set; }

            [JsonProperty(Name = "credentials", Ignore = IgnoreCondition.WhenEmpty)]
            public List<Credential> Credentials { get; private set; } = new List<Credential>();

            [JsonProperty(Name = "token", Ignore = IgnoreCondition.WhenNull)]
            public Token Token { get; set; }

            [JsonProperty(Name = "platformSessionId", Ignore = IgnoreCondition.WhenNull)]
            public int? PlatformSession { get; set; }

            [JsonProperty(Name = "platformUsername", Ignore = IgnoreCondition.WhenNull)]
            public string PlatformUserName { get; set; }

            [JsonProperty(Name = "platformLanguage", Ignore = IgnoreCondition.WhenNull)]
            public string PlatformLanguage { get; set; }

            /// <summary>
            /// Property name RemoteAddress maps to the wire name "clientAddress".
            /// </summary>
            [JsonProperty(Name = "clientAddress", Ignore = IgnoreCondition.WhenNull)]
            public string RemoteAddress { get; set; }
        }

        /// <summary>
        /// Values are explicit, so each member keeps its integer value if members are reordered;
        /// User is 0, the default a RegistrationInfo.Type holds until set.
        /// </summary>
        public enum RegistrationType
        {
            User = 0,
            Credentials = 1,
            Certificate = 2,
            CertificateEnrollment = 3,
            AgentAuthToken = 99
        }
    }
}
