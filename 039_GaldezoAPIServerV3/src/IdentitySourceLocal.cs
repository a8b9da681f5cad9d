/*
 * Models the built-in local identity source and its user type. The user adds a password and
 * re-exposes name, display name and mail with public setters that forward to the base user's
 * properties. Local users patch themselves through their own client and path and get back the
 * local user type.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.IdentitySource.Local.Provider")]
    public class IdentitySourceLocal : IdentitySource
    {
        /// <summary>
        /// The parameterless constructor chains to the id constructor with Guid.Empty, so a new
        /// source starts with an empty identifier.
        /// </summary>
        public IdentitySourceLocal() : this(Guid.Empty) { }
        public IdentitySourceLocal(Guid id) : base(id) { }

        [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.IdentitySource.Local.User")]
        public class User : API.Server.V3.User
        {
            [RestProperty]
            public new string Name { get => base.Name; set => base.Name = value; }
            [RestProperty]
            public string Password { get; set; }
            [RestProperty]
            public new string DisplayName { get => base.DisplayName; set => base.DisplayName = value; }
            [RestProperty]
            public new string Mail { get => base.Mail; set => base.Mail = value; }
            public User() : base() { }
            public User(string id) : base(id) { }

            /// <summary>
            /// These hide the base Patch methods so calls on a local User return the local type; a
            /// call through an API.Server.V3.User reference still reaches the base versions.
            /// </summary>
            public new User Patch(HashSet<string> changes)
            {
                return Patch(this, changes);
            }

            public new User Patch(User data, HashSet<string> changes)
            {
                return client.Patch(path, data, changes.ToArray());
            }
        }
    }
}
