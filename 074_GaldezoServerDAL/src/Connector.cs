/*
 * Holds one connector record as a DataObject keyed by a Guid. It has a set of fields with plain
 * get/set accessors and two constructors that choose the object's starting state. The
 * parameterless constructor marks a fresh instance as DataObjectState.New and gives it an id from
 * SequentialGuid.NewGuid(). The Guid constructor wraps an existing id as DataObjectState.ReadOnly.
 * The properties only read and write their backing fields, so nothing in this class checks the
 * values; that is left to the code that fills or saves the object.
 */
using Galdezo.DAL;
using System;

namespace Galdezo.Server.DAL
{
    public class Connector : DataObject<Guid>
    {
        /// <summary>
        /// Parent and Server are non-nullable Guids, so an unset one reads as Guid.Empty rather
        /// than null; Target below is the nullable counterpart.
        /// </summary>
        private Guid _Parent;
        private string _Name;
        private string _Type;
        private Guid? _Target;
        private bool _Enabled;
        private Guid _Server;
        /// <summary>
        /// Method, Direction and PackageType are single bytes, so each holds 0 to 255, and this
        /// class enforces no narrower range or meaning.
        /// </summary>
        private byte _Method;
        private byte _Direction;
        private byte _PackageType;
        private string _Prefix;
        /// <summary>
        /// A null LastRun means no value has been stored, which is the state of every newly
        /// constructed Connector.
        /// </summary>
        private DateTime? _LastRun;
        private string _Description;
        /// <summary>
        /// The text fields from here down start as null on a new instance and accept any string,
        /// including null or empty.
        /// </summary>
        private string _Snapshots;
        private string _Entitlements;
        private string _Scoping;
        private string _Preferences;
        private string _Settings;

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

        public string Type
        {
            get
            {
                return _Type;
            }
            set
            {
                _Type = value;
            }
        }

        public Guid? Target
        {
            get
            {
                return _Target;
            }
            set
            {
                _Target = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                _Enabled = value;
            }
        }

        public Guid Server
        {
            get
            {
                return _Server;
            }
            set
            {
                _Server = value;
            }
        }

        public byte Method
        {
            get
            {
                return _Method;
            }
            // The setter keeps any byte exactly as given; for example, 255 is stored unchanged and
            // no mapping or check is applied.
            set
            {
                _Method = value;
            }
        }

        public byte Direction
        {
            get
            {
                return _Direction;
            }
            set
            {
                _Direction = value;
            }
        }

        public byte PackageType
        {
            get
            {
                return _PackageType;
            }
            set
            {
                _PackageType = value;
            }
        }

        public string Prefix
        {
            get
            {
                return _Prefix;
            }
            set
            {
                _Prefix = value;
            }
        }

        public DateTime? LastRun
        {
            get
            {
                return _LastRun;
            }
            set
            {
                _LastRun = value;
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

        public string Snapshots
        {
            get
            {
                return _Snapshots;
            }
            set
            {
                _Snapshots = value;
            }
        }

        public string Entitlements
        {
            get
            {
                return _Entitlements;
            }
            set
            {
                _Entitlements = value;
            }
        }

        public string Scoping
        {
            get
            {
                return _Scoping;
            }
            set
            {
                _Scoping = value;
            }
        }

        public string Preferences
        {
            get
            {
                return _Preferences;
            }
            set
            {
                _Preferences = value;
            }
        }

        public string Settings
        {
            get
            {
                return _Settings;
            }
            set
            {
                _Settings = value;
            }
        }

        /// <summary>
        /// Creates a new connector with base state DataObjectState.New and a freshly generated id,
        /// leaving every field at its default.
        /// </summary>
        public Connector() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// Wraps an existing id in DataObjectState.ReadOnly; the fields stay at their defaults
        /// until something assigns them.
        /// </summary>
        public Connector(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
