using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Rest;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	/// Update a existing Setting object on the server.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "GaldezoSetting", SupportsShouldProcess = true), OutputType("Setting")]
	public class SetSetting : BaseCmdlet
	{
		/// <summary>
		/// The value of the Setting.
		/// </summary>
		[Parameter(ParameterSetName = "Context", Position = 2)]
		[Parameter(ParameterSetName = "Server", Position = 2)]
		[Parameter(ParameterSetName = "Device", Position = 2)]
		[Parameter(ParameterSetName = "Zone", Position = 1)]
		[Parameter(ParameterSetName = "Setting", Position = 1)]
		public object Value
		{
			get => _source.Value;
			set
			{
				_source.Value = value;
				_patch.Add(nameof(API.Server.V3.Setting.Value));
			}
		}

		/// <summary>
		/// The identifier of the Context that the <see cref="Setting"/> will be updated on the server.
		/// This accept an string or <see cref="Context"/> type.
		/// </summary>
		[Parameter(ParameterSetName = "Context", ValueFromPipeline = true, Mandatory = true, Position = 0)]
		[ValidateNotNullOrEmpty]
		public Types.Context Context { get; set; }

		/// <summary>
		/// The identifier of the <see cref="Server"/> that the <see cref="Setting"/> will be updated on the server.
		/// This accept an string or <see cref="Server"/> type.
		/// </summary>
		[Parameter(ParameterSetName = "Server", ValueFromPipeline = true, Mandatory = true, Position = 0)]
		[ValidateNotNullOrEmpty]
		public Types.Server Server { get; set; }

		/// <summary>
		/// The identifier of the <see cref="Device"/> that the <see cref="Setting"/> will be updated on the server.
		/// This accept an string or <see cref="Device"/> type.
		/// </summary>
		[Parameter(ParameterSetName = "Device", ValueFromPipeline = true, Mandatory = true, Position = 0)]
		[ValidateNotNullOrEmpty]
		public Types.Device Device { get; set; }

		/// <summary>
		/// The identifier of the Setting(s) that will be updated on the server.
		/// </summary>
		[Parameter(ParameterSetName = "Context", Mandatory = true, Position = 1)]
		[Parameter(ParameterSetName = "Server", Mandatory = true, Position = 1)]
		[Parameter(ParameterSetName = "Device", Mandatory = true, Position = 1)]
		[Parameter(ParameterSetName = "Zone", Mandatory = true, Position = 0)]
		[ValidateNotNullOrEmpty]
		public string[] ID { get; set; }

		/// <summary>
		/// The existing Setting instance(s) to update on the server.
		/// </summary>
		[Parameter(ParameterSetName = "Setting", ValueFromPipeline = true, Mandatory = true, Position = 0)]
		[ValidateNotNullOrEmpty]
		public Types.Setting[] Setting { get; set; }

		/// <summary>
		/// The Force state of the Setting.
		/// </summary>
		[Parameter]
		public bool Force
		{
			get => _source.Force;
			set
			{
				_source.Force = value;
				_patch.Add(nameof(API.Server.V3.Setting.Force));
			}
		}

		private readonly HashSet<string> _patch = new HashSet<string>();
		private readonly API.Server.V3.Setting _source = new Setting();

		/// <inheritdoc />
		protected override void ProcessRecord(GaldezoContext context)
		{
			var settings = new List<Setting>();

			var objectValue = _source.Value as PSObject;
			if (objectValue != null)
			{
				_source.Value = objectValue.BaseObject;
			}

			if (_source.Value is Types.Entity<Guid> entity)
			{
				_source.Value = Types.Entity.GetID(entity);
			}

			if (Setting != null)
			{
				foreach (var setting in Setting)
				{
					settings.Add(setting.GetData());
				}
			}
			else if (ID != null)
			{
				var settingsClient = context.Root.Settings;

				if (Context != null)
				{
					settingsClient = Context.GetData().Settings;
				}
				else if (Server != null)
				{
					settingsClient = Server.GetData().Settings;
				}
				else if (Device != null)
				{
					settingsClient = Device.ReleaseSerializationObject().Settings;
				}

				foreach (var id in ID)
				{
					settings.Add(settingsClient.Get(id));
				}
			}

			foreach (var setting in settings)
			{
				if (ShouldProcess(setting.ID))
				{
					if (_source.Value is API.Server.V3.Entity<Guid> sourceEntity)
					{
						IRestClientEntity settingEntity = setting;
						var client = settingEntity.Context as RestClient;

						client.Patch(settingEntity.Path, new SettingEntityBind
						{
							Value = sourceEntity,
							Force = Force,
						}, _patch.ToArray());
					}
					else
					{
						WriteObject(setting.Patch(new Setting
						{
							Value = Value,
							Force = Force,
						}, _patch));
					}
				}
			}
		}

		[RestResource]
		private class SettingEntityBind : Setting
		{
			[RestProperty]
			public Entity<Guid> Value { get; set; }
		}
	}
}
