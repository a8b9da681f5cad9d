/*
 * Models a license entity with its name, type, unit, cost, count, enforcement flag and key, and
 * lets an instance patch or delete itself through the client and path it holds. Package and
 * auditing-event wrappers are built anew from the same client and path on each property access.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.License")]
    public class License : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public LicenseType Type { get; set; }
        [RestProperty]
        public LicenseUnit Unit{get;set;}
        [RestProperty]
        public string Cost{get;set;}
        [RestProperty]
        public string Description{get;set;}
        [RestProperty]
        public int Count{get;set;}
        [RestProperty]
        public bool Enforce{get;set;}
        [RestProperty]
        public string LicenseKey{get;set;}
        public LicensePackages Packages => new LicensePackages(client, path);

        public Events AuditingEvents => new Events(client, path, EventKind.Auditing);

        public License() { }
        public License(Guid id) : base(id) { }

        public License Patch(HashSet<string> changes)
        {
            return Patch(this, changes);
        }

        public License Patch(License data, HashSet<string> changes)
        {
            // Sends data with only the listed property names; Patch(changes) passes this object as
            // data, so its current values are what the server receives for those names.
            return client.Patch(path, data,changes.ToArray());
        }
        public void Delete()
        {
            client.Delete(path);
        }
    }
}
