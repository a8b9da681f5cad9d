using System;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The definition of a setting available for a given object
	/// </summary>
	internal abstract class SettingDefinition
	{
		/// <summary>
		/// The ID of the setting
		/// </summary>
		internal string ID { get; private set; }

		/// <summary>
		/// The type of this setting
		/// </summary>
		internal Type Type { get; private set; }

		/// <summary>
		/// The editable limit of this setting
		/// </summary>
		internal SettingAccess Access { get; set; } = SettingAccess.System;

		/// <summary>
		/// The visiblity limit of this setting
		/// </summary>
		internal SettingAccess Visibility { get; set; } = SettingAccess.System;

		/// <summary>
		/// The default value of this setting
		/// </summary>
		internal object Default { get; set; }

		/// <summary>
		/// The JSON contract of this setting, if it is custom
		/// </summary>
		internal Json.JsonObjectContract Contract { get; set; } = BLL.System.Contract;

		/// <summary>
		/// The scopes in which this setting can live
		/// </summary>
		internal SettingPlacement Placement { get; set; }

		/// <summary>
		/// The legacy scopes in which this setting can live
		/// </summary>
		internal SettingPlacement LegacyPlacement { get; set; }

		/// <summary>
		/// The licensed features of which one is required to use this setting
		/// </summary>
		internal Guid[] Features { get; set; } = new Guid[0];

		protected SettingDefinition(Type type, string id)
		{
			ID = id;
			Type = type;
		}

		internal bool IsLicensed(EnvironmentContext context)
		{
			var zone = context?.Zone;
			if (zone == null || context.Token is AccessTokenSystem)
				return true;
			if (context.Zone.License == null)
				return false;
			var licensed = true;
			foreach (var feature in Features)
			{
				licensed = context.Zone.License.HasFeature(feature);
				if (licensed)
					break;
			}
			return licensed;
		}
	}

	internal class SettingDefinition<T> : SettingDefinition
	{
		internal T Value
		{
			get => (T)Default;
			set => Default = value;
		}

		internal SettingDefinition(string id) : base(typeof(T), id)
		{
            
		}
	}
}
