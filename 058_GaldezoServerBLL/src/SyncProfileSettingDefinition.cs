using System;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Where the value of a synchronization profile setting comes from (see <see cref="ConnectorSyncProfilePropertyType"/>).
	/// </summary>
	[Flags]
	public enum SyncProfileSettingTypeFlags
	{
		Source = 1,
		Target = 2,
		Fixed = 4
	}

	/// <summary>
	/// A setting of a connector's synchronization profile: its name, the source it takes by default, the
	/// sources it supports and its default value.
	/// </summary>
	public class SyncProfileSettingDefinition
	{
		public string ID { get; }

		public SyncProfileSettingTypeFlags Type { get; }

		public SyncProfileSettingTypeFlags Supported { get; }

		public object Value { get; protected set; }

		public SyncProfileSettingDefinition(string id, SyncProfileSettingTypeFlags type, SyncProfileSettingTypeFlags supported)
		{
			ID = id;
			Type = type;
			Supported = supported;
		}
	}

	public class SyncProfileSettingDefinition<T> : SyncProfileSettingDefinition
	{
		public SyncProfileSettingDefinition(string id, SyncProfileSettingTypeFlags type, SyncProfileSettingTypeFlags supported, T value = default(T))
			: base(id, type, supported)
		{
			Value = value;
		}
	}
}
