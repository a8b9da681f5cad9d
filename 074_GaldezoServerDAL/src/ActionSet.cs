/*
 * Holds an action set's fields under a Guid id, passing a state and that id to the DataObject base
 * class. The parameterless constructor makes a New object with a generated id, while the Guid
 * constructor makes a ReadOnly one for an id the caller already has. Each property reads or writes
 * its backing field directly, with no checks and no change to that state.
 */
using Galdezo.DAL;
using System;

namespace Galdezo.Server.DAL
{
    public class ActionSet : DataObject<Guid>
    {
        private Guid parent;
        private string name;
        /// <summary>
        /// Type, Process and Frequency are single bytes, so each holds 0 to 255; nothing here
        /// limits them further.
        /// </summary>
        private byte type;
        private string collection;
        private bool enabled;
        private int position;
        private byte process;
        private byte frequency;

        public Guid Parent
        {
            get
            {
                return parent;
            }

            set
            {
                parent = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        public byte Type
        {
            get
            {
                return type;
            }

            set
            {
                type = value;
            }
        }

        public string Collection
        {
            get
            {
                return collection;
            }

            set
            {
                collection = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }

            set
            {
                enabled = value;
            }
        }

        public int Position
        {
            get
            {
                return position;
            }

            set
            {
                position = value;
            }
        }

        public byte Process
        {
            get
            {
                return process;
            }

            set
            {
                process = value;
            }
        }

        public byte Frequency
        {
            get
            {
                return frequency;
            }

            set
            {
                frequency = value;
            }
        }

        /// <summary>
        /// Uses SequentialGuid rather than Guid.NewGuid to create the id for a new object.
        /// </summary>
        public ActionSet() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// All fields keep their C# defaults until their setters are called.
        /// </summary>
        public ActionSet(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
