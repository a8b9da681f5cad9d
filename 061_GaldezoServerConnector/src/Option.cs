/*
 * Describes one option with an identifier and an option type, exposed as a REST resource with
 * opt-in JSON serialization. ID and Type can only be set through a constructor. The other members
 * are settable display, state and validation fields such as tab, placeholder, value, items, and a
 * validation string with its error text.
 */
using System.Collections.Generic;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.Connector
{
    [RestResource]
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Option
    {
        [RestProperty]
        public string ID { get; private set; }

        [RestProperty]
        public OptionType Type { get; private set; }

        [RestProperty]
        public bool Checkable { get; set; }

        [RestProperty]
        public bool Checked { get; set; }

        [RestProperty]
        public string Tab { get; set; }

        [RestProperty]
        public string Name { get; set; }

        [RestProperty]
        public string Description { get; set; }

        [RestProperty]
        public string Placeholder { get; set; }

        [RestProperty]
        public string Value { get; set; }

        [RestProperty]
        public IEnumerable<string> Items { get; set; }

        [RestProperty]
        public string Validate { get; set; }

        [RestProperty]
        public string ValidateError { get; set; }

        [RestProperty]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// This constructor leaves ID null and Type at its default value.
        /// </summary>
        internal Option()
        {
        }

        /// <summary>
        /// Initializes an new <see cref="Option"/>.
        /// </summary>
        public Option(string id, OptionType type)
        {
            // id is stored without a null check, so a null identifier is accepted.
            ID = id;
            Type = type;
        }
    }
}
