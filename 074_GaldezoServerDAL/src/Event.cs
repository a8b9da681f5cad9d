/*
 * Holds one event record as plain get/set fields on a Guid-keyed data object, created either as
 * new with a generated sequential id or as read-only for a given id.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public class Event : DataObject<Guid>
    {
        private Guid parent;
        public Guid Parent { get { return parent; } set { parent = value; } }

        private Guid source;
        public Guid Source { get { return source; } set { source = value; } }

        private string identity;
        public string Identity { get { return identity; } set { identity = value; } }

        private byte type;
        public byte Type { get { return type; } set { type = value; } }

        private byte status;
        public byte Status { get { return status; } set { status = value; } }

        /// <summary>
        /// Nullable, unlike Parent and Source, so an event can exist without a target.
        /// </summary>
        private Guid? target;
        public Guid? Target { get { return target; } set { target = value; } }

        private string details;
        public string Details { get { return details; } set { details = value; } }

        private DateTime createdAt;
        public DateTime CreatedAt { get { return createdAt; } set { createdAt = value; } }

        /// <summary>
        /// Starts in the New state with an id from SequentialGuid.
        /// </summary>
        public Event() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// Takes a known id and starts in the ReadOnly state instead of New.
        /// </summary>
        public Event(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
