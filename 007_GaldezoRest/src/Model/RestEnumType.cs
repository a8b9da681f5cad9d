/*
 * Describes a CLR enum type for the REST model. It records each member's name and integer value,
 * and converts incoming strings or numbers into instances of that enum.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Rest.Model
{
    public sealed class RestEnumType : RestSimpleType
    {
        /// <summary>
        /// Names are keyed case-insensitively, so two member names that differ only in case collide
        /// in Add and throw.
        /// </summary>
        private readonly Dictionary<string, RestEnumMemberType> members = new Dictionary<string, RestEnumMemberType>(8, StringComparer.OrdinalIgnoreCase);

        public IEnumerable<RestEnumMemberType> Members => members.Values;

        /// <summary>
        /// The model name replaces '+' in nested type names with '_'. For example, Ns.Outer+Color
        /// becomes Ns.Outer_Color.
        /// </summary>
        internal RestEnumType(RestModel model, Type type, RestResourceAttribute attribute = null) : base(model, type, type.FullName.Replace('+', '_'))
        {
            foreach (string name in type.GetEnumNames())
            {
                // Enum.Parse yields the boxed member, and Convert.ToInt32 turns its underlying
                // number into an int.
                int value = Convert.ToInt32(Enum.Parse(type, name));
                members.Add(name, new RestEnumMemberType(name, value));
            }
        }

        public override object Create(object input)
        {
            if (input == null)
                return null;
            // Strings are parsed ignoring case. Any other input goes to Enum.ToObject, which
            // accepts integral values.
            if (input.GetType() == typeof(string))
                return Enum.Parse(type, input as string, true);
            return Enum.ToObject(type, input);
        }

        /// <summary>
        /// The context, path and extend arguments are ignored, so loading is the same conversion as
        /// Create.
        /// </summary>
        public override object Load(object context, string path, object input, bool extend)
        {
            return Create(input);
        }
    }
}
