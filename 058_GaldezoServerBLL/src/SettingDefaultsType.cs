using System;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The built-in definition of a setting as the settings table of <see cref="Settings"/> writes it: who may read
	/// (<see cref="accessLevel"/>) and write it, where it lives (<see cref="access"/>), where it may be changed
	/// (<see cref="modify"/>) and its default value.
	/// </summary>
	internal abstract class SettingDefaultsType : SettingDefinition
	{
		internal string name => ID;

		internal object defaultValue
		{
			get => Default;
			set => Default = value;
		}

		internal SettingAccess accessLevel
		{
			get => Visibility;
			set => Visibility = value;
		}

		internal SettingAccess writeAccessLevel
		{
			get => Access;
			set => Access = value;
		}

		internal SettingPlacement access
		{
			get => Placement;
			set => Placement = value;
		}

		internal SettingPlacement modify;

		/// <summary>
		/// The identity kinds whose value outweighs an inherited one.
		/// </summary>
		internal Guid[] strength = new Guid[0];

		protected SettingDefaultsType(Type type, string id) : base(type, id)
		{
		}
	}

	internal class SettingDefaultsType<T> : SettingDefaultsType
	{
		internal SettingDefaultsType(string id) : base(typeof(T), id)
		{
		}
	}
}
