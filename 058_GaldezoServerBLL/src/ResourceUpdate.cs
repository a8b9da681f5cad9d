/*
 * A REST resource that links an id to a package and a resource, with both links searchable; only
 * this assembly can create instances.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class ResourceUpdate
    {
        [RestProperty]
        public Guid ID { get; set; }

        [RestProperty(Searchable = true)]
        public Package Package { get; set; }

        [RestProperty(Searchable = true)]
        public Resource Resource { get; set; }

        internal ResourceUpdate() { }
    }
}
