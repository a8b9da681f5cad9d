/*
 * Extends the server identity type with a constructor that builds one from a raw "DOMAIN\name"
 * string. It also adds a Source property that pulls out the domain part, skipping an optional
 * prefix that ends with a colon.
 */
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;
using System;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Identity : Galdezo.API.Server.V2.Common.Identity
    {
        /// <summary>
        /// Reads the text between an optional "prefix:" and the first backslash. For "ad:CORP\bob",
        /// i=3 and n=7, which gives "CORP". For "CORP\bob", i=0, which also gives "CORP". With no
        /// backslash, or one at position 0, it returns null. A colon after the backslash resets i
        /// to 0.
        /// </summary>
        public string Source
        {
            get
            {
                var i = ID.IndexOf(':') + 1;
                var n = ID.IndexOf('\\');
                if (i > n)
                    i = 0;

                if (n > 0)
                    return ID.Substring(i, n - i);

                return null;
            }
        }

        /// <summary>
        /// Copies the five fields of an identity that is already of the base type.
        /// </summary>
        public Identity(Galdezo.API.Server.V2.Common.Identity identity)
        {
            this.ID = identity.ID;
            this.Name = identity.Name;
            this.DisplayName = identity.DisplayName;
            this.Type = identity.Type;
            this.Mail = identity.Mail;
        }

        /// <summary>
        /// Name is the part after the first backslash ("CORP\bob" gives "bob"); with no backslash,
        /// or one at position 0, the whole string is used.
        /// </summary>
        public Identity(IdentityType type, string identity)
        {
            ID = identity;
            Type = type;
            var i = identity.IndexOf('\\');
            Name = i > 0 ? identity.Substring(i + 1) : identity;
        }
    }
}
