/*
 * Pairs a string ID with an untyped Value. Workspace keeps a list of these, and a null Value is
 * tagged to be left out.
 */
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Json.Db;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class Setting
    {
        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "ID")]
        public string ID { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull, Name = "Value")]
        public object Value { get; set; }
    }
}
