using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Represents a user, group, or a device.
    /// </summary>
    [RestResource(Type = RestResourceType.Complex)]
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Identity
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        [RestProperty]
        public string ID { get; set; }

        /// <summary>
        /// Gets the name of the identity.
        /// </summary>
        [RestProperty]
        public string Name { get; set; }

        /// <summary>
        /// Gets an alternative name to show to the user instead of <see cref="Name"/> when required.
        /// </summary>
        [RestProperty]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the type of the object.
        /// </summary>
        [RestProperty]
        public IdentityType Type { get; set; }

        /// <summary>
        /// Gets the mail address.
        /// </summary>
        [RestProperty]
        public string Mail { get; set; }

        /// <summary>
        /// Gets the internet like unique identifier of the user.
        /// </summary>
        [RestProperty]
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// Gets the source of the identity.
        /// </summary>
        [RestProperty]
        public string Source { get; set; }

    }
}
