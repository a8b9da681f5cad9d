/*
 * Wraps a list of Variable entries, created empty here and filled in place because the setter is
 * private.
 */
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class VariableSet
    {
        [JsonProperty(Name = "variables", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Variable> Variables { get; private set; } = new List<Variable>();
    }
}
