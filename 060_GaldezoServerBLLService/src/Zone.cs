/*
 * Wraps a business-layer zone as a REST entity whose Contents and Packages properties each build a
 * new collection wrapper over the same BLL.Zone on every access. Its constructor is public, unlike
 * the other wrappers.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL.Service
{
    public class Zone : Entity<Guid>
    {
        private readonly BLL.Zone data;

        public override Guid ID
        {
            get
            {
                return this.data.ID;
            }
        }

        [RestProperty]
        public Contents Contents
        {
            get
            {
                return new Contents(this.data);
            }
        }

        [RestProperty]
        public Packages Packages
        {
            get
            {
                return new Packages(this.data);
            }
        }

        public Zone(BLL.Zone data)
        {
            this.data = data;
        }
    }
}
