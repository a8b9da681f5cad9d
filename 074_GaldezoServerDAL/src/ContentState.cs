/*
 * Holds a parent Guid, an entity Guid and a one-byte state. Its only constructor starts it
 * ReadOnly, and it passes no ID to its non-generic base.
 */
using Galdezo.DAL;
using System;
using System.ComponentModel;

namespace Galdezo.Server.DAL
{
    public class ContentState : DataObject
    {
        private Guid _parent;
        private Guid _entity;
        private byte _state;

        public Guid Parent { get => this._parent; set => this._parent = value; }
        public Guid Entity { get => this._entity; set => this._entity = value; }
        public byte State { get => this._state; set => this._state = value; }

        public ContentState() : base(DataObjectState.ReadOnly)
        {
        }
    }
}
