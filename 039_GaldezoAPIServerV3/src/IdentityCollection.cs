/*
 * Models identity collections: a base entity with name, type and description, and a UserCollection
 * subtype that adds a Members view. Both patch and delete on the entity's own path. UserCollection
 * hides the base Patch methods with versions typed to UserCollection, so calls through a
 * UserCollection variable return that type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.IdentityCollection")]
    public class IdentityCollection : Entity<Guid> {
        [RestProperty] public string                 Name        { get; set; }
        [RestProperty] public IdentityCollectionType Type        { get; protected set; }
        [RestProperty] public string                 Description { get; set; }

        public Events AuditingEvents {
            get { return new Events(client, path, EventKind.Auditing); }
        }


        public IdentityCollection() : base()
        {}

        /// <summary>
        /// Because this constructor is protected, only subtypes such as UserCollection can create
        /// an instance bound to an existing ID.
        /// </summary>
        protected IdentityCollection(Guid id) : base(id)
        {}

        public IdentityCollection Patch(HashSet<string> changes) {
            return Patch(this, changes);
        }

        public IdentityCollection Patch(IdentityCollection data, HashSet<string> changes) {
            return client.Patch<IdentityCollection>(path, data, changes.ToArray());
        }

        public void Delete() {
            client.Delete(path);
        }
    }

    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.UserCollection")]
    public class UserCollection : IdentityCollection {
        public UserCollectionMembers Members {
            get { return new UserCollectionMembers(client, path); }
        }


        public UserCollection() : base()
        {}

        public UserCollection(Guid id) : base(id)
        {}

        /// <summary>
        /// These use new rather than override, so a UserCollection held as an IdentityCollection
        /// calls the base Patch and gets back an IdentityCollection.
        /// </summary>
        public new UserCollection Patch(HashSet<string> changes) {
            return Patch(this, changes);
        }

        public new UserCollection Patch(UserCollection data, HashSet<string> changes) {
            return client.Patch<UserCollection>(path, data, changes.ToArray());
        }
    }
}
