/*
 * Script subtype that carries a ContextFilters tree, the same nested filter structure that
 * ContextFilter uses.
 */
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Complex, Name = "Galdezo.Server.BLL.EnvironmentContextScriptFilter")]
    public class EnvironmentContextScriptFilter : Script {
        [RestProperty] public ContextFilters Filters { get; set; }

        public EnvironmentContextScriptFilter() : base()
        {}
    }
}
