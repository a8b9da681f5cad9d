/*
 * Holds a Guid-keyed context record: a parent Guid, a byte type, a name, an enabled flag, an
 * integer priority, an authenticator flag, a description and a filter string. The properties only
 * read and write their backing fields, with no checks. How the object is created decides its
 * starting state and where its ID comes from.
 */
using Galdezo.DAL;
using System;
using System.ComponentModel;

namespace Galdezo.Server.DAL
{
    public class Context : DataObject<Guid>
    {
        private Guid _parent;
        private byte _type;
        private string _name;
        private bool _enabled;
        private int _priority;
        private bool _authenticator;
        private string _description;
        private string _filter;
        
        public Guid Parent { get => this._parent; set => this._parent = value; }
        public byte Type { get => this._type; set => this._type = value; }
        public string Name { get => this._name; set => this._name = value; }
        public bool Enabled { get => this._enabled; set => this._enabled = value; }
        public int Priority { get => this._priority; set => this._priority = value; }
        public bool Authenticator { get => this._authenticator; set => this._authenticator = value; }
        public string Description { get => this._description; set => this._description = value; }
        public string Filter { get => this._filter; set => this._filter = value; }

        /// <summary>
        /// With no arguments the object starts New, and its ID comes from SequentialGuid, so a
        /// caller creating a context never supplies the key.
        /// </summary>
        public Context() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// Given an existing ID, the object starts ReadOnly instead, so the two constructors differ
        /// in both the key's source and the initial state.
        /// </summary>
        public Context(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
