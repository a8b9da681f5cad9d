using System;
using System.Xml.Serialization;
using Galdezo.DAL;
using Galdezo.Common;

namespace Galdezo.Server.DAL
{
	/// <summary>
	/// IdentityProvider DataObject
	/// </summary>
	public class IdentityProvider : DataObject<Guid>
	{
		#region Private properties
		/// <summary>
		/// Neither constructor sets Parent, so a new record keeps the default Guid until a caller
		/// assigns one. Only the id and the Insert or Default state come from the constructors.
		/// </summary>
		private Guid _parent = default(Guid);
		/// <summary>
		/// The string fields start as null, not empty. Code reading Name, Type, Description or
		/// Settings before they are assigned must handle null.
		/// </summary>
		private string _name = default(string);
		private string _type = default(string);
		/// <summary>
		/// Enabled defaults to false, so a newly constructed provider is disabled until it is set
		/// explicitly.
		/// </summary>
		private bool _enabled = default(bool);
		private string _description = default(string);
		/// <summary>
		/// Settings is stored as plain text. This record neither parses nor validates it.
		/// </summary>
		private string _settings = default(string);
		#endregion
		#region Properties
		/// <summary>
		/// Gets or sets the Parent
		/// </summary>
		public Guid Parent { get => this._parent; set => this._parent = value; }
		
		/// <summary>
		/// Gets or sets the Name
		/// </summary>
		public string Name { get => this._name; set => this._name = value; }
		
		/// <summary>
		/// Gets or sets the Type
		/// </summary>
		public string Type { get => this._type; set => this._type = value; }
		
		/// <summary>
		/// Gets or sets the Enabled
		/// </summary>
		public bool Enabled { get => this._enabled; set => this._enabled = value; }
		
		/// <summary>
		/// Gets or sets the Description
		/// </summary>
		public string Description { get => this._description; set => this._description = value; }
		
		/// <summary>
		/// Gets or sets the Settings
		/// </summary>
		public string Settings { get => this._settings; set => this._settings = value; }
		#endregion
		#region Constructor
		/// <summary>
		/// Constructs a new IdentityProvider and sets the current <see cref="Galdezo.DAL.DataObjectState" /> to Insert
		/// </summary>
		public IdentityProvider() : base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}
		
		/// <summary>
		/// Constructs a new IdentityProvider and sets the current <see cref="Galdezo.DAL.DataObjectState" /> and the new id
		/// </summary>
		public IdentityProvider(Guid id) : base(DataObjectState.ReadOnly, id)
		{
		}
		#endregion
	}
}
