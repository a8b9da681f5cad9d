/*
 * Serves the devices of one zone as a REST-exposed entity set. Each zone gets its own instance
 * through Singleton, while one static entity cache fed by DAL.Devices is shared by every zone.
 * Reads are therefore filtered first by zone and then by the caller's rights. Registration writes
 * through the DAL and then re-reads the row fresh. Wake checks update rights on each requested
 * device before handing the matched ids to the wake-on-LAN task handler. Cleaning runs either for
 * this zone or, through CleanAll, for every zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Template;
using Galdezo.Common;

using Galdezo.Logger;

using Galdezo.Json;
using Galdezo.Json.Rpc;

using Galdezo.Acme;

using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Devices : EntitySet<Guid, Device>
    {
        /// <summary>
        /// The set is obtained through Singleton keyed by zone id, because the constructor is
        /// private; the lambda builds a set when one is needed.
        /// </summary>
        internal static Devices Instance(Guid zoneId)
        {
            return Singleton<Guid, Devices>.Instance(zoneId, (zid) => { return new Devices(zid); });
        }

        private readonly Guid zoneId;

        /// <summary>
        /// The zone is looked up on every read rather than stored; if there is no current
        /// EnvironmentContext, null is passed as the context.
        /// </summary>
        protected override IEntity Parent { get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, zoneId, CacheBehavior.Default, CacheAccess.ReadWrite); } }

        private Devices(Guid zoneId) { this.zoneId = zoneId; }

        /// <summary>
        /// CREATE is refused for every caller, so devices enter only through Register; every other
        /// action falls through to the base rules.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Restrict create on /api/v1/zone/devicepools/--default--/devices
            if (action == EntityRight.CREATE)
                return false;

            return base.IsAuthorized(environment, action);
        }

        [RestOperation(Type = RestOperationKind.Action)]
        public Task Wake(RestRequestContext request, Guid[] devices)
        {
            EnvironmentContext environment = request.Session as EnvironmentContext;

            HashSet<Guid> wakeDevices = new HashSet<Guid>(devices);
            List<Guid> targets = new List<Guid>();

            foreach (Device device in this.List())
            {
                if (wakeDevices.Contains(device.ID))
                {
                    if (!device.Authorized(environment, EntityRight.UPDATE))
                        throw new RestAccessDeniedException();

                    targets.Add(device.ID);
                }
            }

            // The targets list may be empty when none of the requested ids belong to the zone.
            return BLL.TaskHandlers.DeviceWOL.Create(environment, this.Parent as BLL.Zone, targets);
        }

        /// <summary>
        /// Missing network, agent, platform or hardware parts leave the matching string columns
        /// null through the ?. chains.
        /// </summary>
        internal Device Register(string name, DeviceNetwork network, DevicePlatform platform, DeviceAgent agent, DeviceHardware hardware, string identity)
        {
            DAL.Device device = new DAL.Device
            {
                Parent = zoneId,
                Name = name,
                FQDN = network?.FQDN,
                IP = network?.IP?.ToString(),
                Subnet = network?.Subnet?.ToString(),
                MAC = network?.MAC,
                AgentVersion = agent?.Version?.ToString(),
                Platform = (byte)platform?.ID,
                PlatformType = (byte)platform?.Type,
                PlatformName = platform?.Name,
                PlatformVersion = platform?.Version?.ToString(),
                PlatformArch = (byte)platform?.Architecture,
                PlatformLanguage = platform?.Language,
                Model = hardware?.Model,
                Manufacturer = hardware?.Manufacturer,

                LastIdentity = identity,
            };

            Guid id = DAL.Devices.Register(device);

            // CacheBehavior.Fresh makes the new row come from the store rather than an older
            // cached entry; the System context keeps the read from depending on a caller.
            return this.Get(EnvironmentContext.System, id, CacheBehavior.Fresh);
        }

        /// <summary>
        /// Static, so every zone's instance shares it; this is why Get must compare ParentID with
        /// zoneId.
        /// </summary>
        private static readonly EntityCache<Guid, DAL.Device, Device> entityCache = new EntityCache<Guid, DAL.Device, Device>(14400, 256);

        /// <summary>
        /// Unlike Get, this does no zone check, so it returns a device from any zone. It returns
        /// null when the id is unknown and throws when the caller lacks GET.
        /// </summary>
        internal static Device Current(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            Device result = entityCache.Get(DAL.Devices.Get(id, behavior, access));

            if (result == null)
                return null;

            if (!result.Authorized(context, EntityRight.GET))
                throw new RestAccessDeniedException();

            return result;
        }

        public override Device Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            Device result = entityCache.Get(DAL.Devices.Get(id, behavior, access));

            if (result == null)
                return null;

            // A device of another zone is reported as missing rather than denied, and this check
            // runs before the rights check.
            if (!result.ParentID.Equals(zoneId))
                return null;

            if (!result.Authorized(context, EntityRight.GET))
                throw new RestAccessDeniedException();

            return result;
        }

        /// <summary>
        /// The result is lazy: the DAL query and the LIST filtering run only when the caller
        /// enumerates it.
        /// </summary>
        public override IEnumerable<Device> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            foreach (Device device in Authorized(context, EntityRight.LIST, entityCache.List(DAL.Devices.List(zoneId, behavior, access))))
                yield return device;
        }

        /// <summary>
        /// Results follow the zone list's order, not the order of the ids. Ids outside the zone or
        /// without LIST right are dropped.
        /// </summary>
        internal IEnumerable<Device> List(EnvironmentContext context, IEnumerable<Guid> devices, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            HashSet<Guid> ids = new HashSet<Guid>(devices);

            // With no ids, the store is not queried at all.
            if (ids.Count == 0)
                yield break;

            foreach (Device device in this.List(context, behavior, access))
            {
                if (!ids.Contains(device.ID))
                    continue;

                yield return device;
            }
        }

        internal static void CleanAll(int days)
        {
            // A null zone makes the DAL clean devices of every zone with the same age in days.
            DAL.Devices.Clean(days, null);
        }

        public void Clean(int days)
        {
            DAL.Devices.Clean(days, zoneId);
        }
    }
}
