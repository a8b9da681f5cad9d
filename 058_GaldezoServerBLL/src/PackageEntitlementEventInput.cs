/*
 * Input item carrying a package event, an entitlement stage and an action set for one event entry.
 */
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    class PackageEntitlementEventInput : ItemInput
    {
        public PackageEvent Event { get; set; }
        public PackageEntitlementStage Stage { get; set; }
        public ActionSetType ActionSet { get; set; }
    }
}
