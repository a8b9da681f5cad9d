/*
 * REST resource that pairs a license feature ID with its name from LicenseFeatures.Names.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class GaldezoLicenseFeature
    {
        [RestProperty]
        public Guid ID { get; }
        [RestProperty]
        public string Name { get; }


        internal GaldezoLicenseFeature(Guid id)
        {
            ID = id;
            // An unknown ID leaves Name null.
            if (LicenseFeatures.Names.TryGetValue(id, out string name))
                Name = name;
        }
    }
}
