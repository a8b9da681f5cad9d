/*
 * Holds a named device collection keyed by a Guid, with a Parent Guid, a Name and a Description
 * stored through plain accessors.
 */
using Galdezo.DAL;
using System;

namespace Galdezo.Server.DAL
{
    public class DeviceCollection : DataObject<Guid>
    {
        /// <summary>
        /// Parent defaults to Guid.Empty, not null, until it is assigned.
        /// </summary>
        private Guid _Parent;
        private string _Name;
        private string _Description;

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

        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        /// <summary>
        /// A new collection gets DataObjectState.New and a generated id, while the Guid constructor
        /// below loads as ReadOnly with the given id.
        /// </summary>
        public DeviceCollection() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        public DeviceCollection(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
