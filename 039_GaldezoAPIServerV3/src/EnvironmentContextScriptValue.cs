/*
 * Script subtype that adds a single string Value. The parameterless constructor defers to the
 * Script base.
 */
using Galdezo.Rest;


namespace Galdezo.API.Server.V3 {
    [RestResource(Type = RestResourceType.Complex, Name = "Galdezo.Server.BLL.EnvironmentContextScriptValue")]
    public class EnvironmentContextScriptValue : Script {
        [RestProperty] public string Value { get; set; }

        public EnvironmentContextScriptValue() : base()
        {}
    }
}
