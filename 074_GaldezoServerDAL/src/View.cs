/*
 * Models a stored view record keyed by a Guid, with a parent Guid, name, built-in flag, entity
 * type byte, subtype, description and settings text, each kept in a plain backing field with no
 * checks. A nested single instance supplies fixed column names. The two constructors choose the
 * record's starting state in the base class.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public class View : DataObject<Guid>
    {
        /// <summary>The view of operators and the devices they reach, as the filter set statements name it.</summary>
        internal static readonly OperatorInDeviceView OperatorInDevice = new OperatorInDeviceView();

        /// <summary>
        /// Holds no state; each member returns a fixed string, and ToString gives the view's own
        /// name.
        /// </summary>
        internal sealed class OperatorInDeviceView
        {
            internal string Operator => "Operator";
            internal string Device => "Device";
            public override string ToString() => "OperatorInDevice";
        }

        private Guid _parent;

        public Guid Parent
        {
            get { return this._parent; }
            set { this._parent = value; }
        }

        private string _name;

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        private bool _builtin;

        public bool Builtin
        {
            get { return this._builtin; }
            set { this._builtin = value; }
        }

        private byte _entitytype;

        public byte EntityType
        {
            get { return this._entitytype; }
            set { this._entitytype = value; }
        }

        private string _subtype;

        public string SubType
        {
            get { return this._subtype; }
            set { this._subtype = value; }
        }

        private string _description;

        public string Description
        {
            get { return this._description; }
            set { this._description = value; }
        }

        private string _settings;

        public string Settings
        {
            get { return this._settings; }
            set { this._settings = value; }
        }

        /// <summary>
        /// A new record takes its id from SequentialGuid and starts in the New state.
        /// </summary>
        public View()
            : base(DataObjectState.New, SequentialGuid.NewGuid())
        {}

        /// <summary>
        /// Keeps the given id unchanged and starts in the ReadOnly state instead of New.
        /// </summary>
        public View(Guid id)
            : base(DataObjectState.ReadOnly, id)
        {}
    }
}
