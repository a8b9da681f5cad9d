/*
 * Holds a Guid-keyed credential under a parent Guid, with name, byte type, username, password,
 * description and settings strings. Its internal constants name the table, the change table and
 * each column, for use within the same assembly. Built with no arguments it starts New with a
 * generated ID; built from a known ID it starts ReadOnly.
 */
using Galdezo.DAL;
using System;
using System.ComponentModel;

namespace Galdezo.Server.DAL
{
    public class Credential : DataObject<Guid>
    {
        /// <summary>Table, change view and columns; each column is named as its property.</summary>
        internal const string DataTable = "Credentials";
        internal const string DataChangeTable = "CredentialChanges";
        /// <summary>
        /// Because nameof yields the property's name, renaming a property also changes this column
        /// string, so the database column must be renamed with it.
        /// </summary>
        internal const string DataColumnID = nameof(ID);
        internal const string DataColumnParent = nameof(Parent);
        internal const string DataColumnName = nameof(Name);
        internal const string DataColumnType = nameof(Type);
        internal const string DataColumnUsername = nameof(Username);
        internal const string DataColumnPassword = nameof(Password);
        internal const string DataColumnDescription = nameof(Description);
        internal const string DataColumnSettings = nameof(Settings);
        /// <summary>
        /// ID and ObjectVersion are not declared in this class; nameof resolves them against
        /// inherited members, so this list also names base-class columns.
        /// </summary>
        internal const string DataColumnObjectVersion = nameof(ObjectVersion);

        private Guid _parent;
        private string _name;
        private byte _type;
        private string _username;
        private string _password;
        private string _description;
        private string _settings;

        public Guid Parent { get => this._parent; set => this._parent = value; }
        public string Name { get => this._name; set => this._name = value; }
        public byte Type { get => this._type; set => this._type = value; }
        public string Username { get => this._username; set => this._username = value; }
        public string Password { get => this._password; set => this._password = value; }
        public string Description { get => this._description; set => this._description = value; }
        public string Settings { get => this._settings; set => this._settings = value; }
        
        /// <summary>
        /// Like Context, a new credential gets its key from SequentialGuid rather than from the
        /// caller.
        /// </summary>
        public Credential() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        public Credential(Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
    }
}
