/*
 * Holds a mail template as a Guid-keyed data object. Plain properties wrap private fields, and the
 * two constructors choose the starting state and id.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public class MailTemplate : DataObject<Guid>
    {
        private Guid _parent;
        private bool _builtin;
        private string _type;
        private string _basepath;
        private string _description;
        private string _settings;

        public Guid Parent
        {
            get { return this._parent; }
            set { this._parent = value; }
        }

        public bool Builtin
        {
            get { return this._builtin; }
            set { this._builtin = value; }
        }

        public string Type
        {
            get { return this._type; }
            set { this._type = value; }
        }

        /// <summary>
        /// Base reads and writes the _basepath field, so the property name differs from the field
        /// it wraps.
        /// </summary>
        public string Base
        {
            get { return this._basepath; }
            set { this._basepath = value; }
        }

        public string Description
        {
            get { return this._description; }
            set { this._description = value; }
        }

        public string Settings
        {
            get { return this._settings; }
            set { this._settings = value; }
        }

        /// <summary>
        /// A new template gets a freshly generated sequential Guid and starts in the New state.
        /// </summary>
        public MailTemplate() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        /// <summary>
        /// Wrapping a known id starts the object in the ReadOnly state instead of New.
        /// </summary>
        public MailTemplate(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
}
