/*
 * Base class for context data, opted out of member serialization so that every public member is
 * written unless excluded.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonDerivedAny]
    [JsonObject(MemberSerialization.OptOut)]
    public class ContextData
    {
        /// <summary>
        /// Shared JSON settings: always run a constructor (private ones allowed), ISO 8601 dates,
        /// dictionaries as objects, enums as strings, strict camel-back names.
        /// </summary>
        internal static readonly JsonObjectContract contract = new JsonObjectContract
        {
            CallConstructor = CallConstructor.Always,
            DateTimeFormat = DateTimeFormat.Iso8601,
            DictionaryFormat = DictionaryFormat.Object,
            EnumFormat = EnumFormat.String,
            MemberSerialization = MemberSerialization.OptOut,
            PrivateConstructor = true,
            NameConversion = JsonNameConverter.StrictCamelBack
        };
    }
}
