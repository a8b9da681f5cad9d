using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    [JsonObject(MemberSerialization.OptOut)]
    public class PackageEntitlementEvent
    {
        /// <summary>Gets or sets the type of the trigger.</summary>
        [RestProperty]
        public PackageEvent Type { get; set; }

        /// <summary>Gets or sets the action set.</summary>
        [RestProperty]
        public ActionSetType ActionSet { get; set; }

        /// <summary>Gets or sets the action set, required for lookup.</summary>
        [RestProperty]
        public string Collection { get; set; }
    }
}
