/*
 * Defines a holder for a delta token, which starts null, and a base directory object whose Guid ID
 * comes from the JSON "id" field.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Azure
{
    public class DeltaContext
    {

        internal string DeltaToken;

        public DeltaContext()
        {
            this.DeltaToken = null;
        }

    }

    [JsonObject(MemberSerialization.OptIn)]
    public class DirectoryObject
    {

        [JsonProperty(Name = "id")]
        public Guid ID
        {
            get; set;
        }

    }

}
