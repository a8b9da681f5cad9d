/*
 * Pairs a Parent Guid with a Device Guid on the non-generic DataObject base, which is given no id
 * here.
 */
using Galdezo.DAL;
using System;

namespace Galdezo.Server.DAL
{
    public class DeviceCollectionMember : DataObject
    {
        private Guid _Parent;
        private Guid _Device;

        public Guid Parent
        {
            get
            {
                return _Parent;
            }
            set
            {
                _Parent = value;
            }
        }

        public Guid Device
        {
            get
            {
                return _Device;
            }
            set
            {
                _Device = value;
            }
        }

        /// <summary>
        /// This is the only constructor, so every instance starts as DataObjectState.ReadOnly.
        /// </summary>
        public DeviceCollectionMember() : base(DataObjectState.ReadOnly)
        {
        }
    }
}
