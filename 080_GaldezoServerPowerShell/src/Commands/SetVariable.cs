using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	/// <summary>
	/// Update a existing Variable object on the server.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "GaldezoVariable", DefaultParameterSetName = "None", SupportsShouldProcess = true)]
	[Alias("New-GaldezoVariable")]
	public class SetVariable : BaseCmdlet
	{
		/// <summary>
		/// The Value of the Variable.
		/// </summary>
		[Parameter(Mandatory = true, Position = 1, ParameterSetName = "None")]
		[Parameter(Mandatory = true, Position = 1, ParameterSetName = "Variable")]
		[Parameter(Mandatory = true, Position = 2, ParameterSetName = "Snapshot")]
		[Parameter(Mandatory = true, Position = 2, ParameterSetName = "Context")]
		[ValidateNotNull]
		public string Value { get; set; }

		/// <summary>
		/// Is the value highly sensitive. This determines what channels the variable is distributed in.
		/// </summary>
		[Parameter(Position = 2, ParameterSetName = "None")]
		[Parameter(Position = 2, ParameterSetName = "Variable")]
		[Parameter(Position = 3, ParameterSetName = "Snapshot")]
		[Parameter(Position = 3, ParameterSetName = "Context")]
		public SwitchParameter Sensitive { get; set; }

		/// <summary>
		/// ID/GUID or collection of ID/GUIDs to create.
		/// </summary>
		[Parameter(Mandatory = true, Position = 0, ParameterSetName = "None")]
		[Parameter(Mandatory = true, Position = 1, ParameterSetName = "Snapshot")]
		[Parameter(Mandatory = true, Position = 1, ParameterSetName = "Context")]
		[ValidateNotNullOrEmpty]
		public string[] ID { get; set; }

		/// <summary>
		/// The one or more Variable instance to update on the server.
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Variable")]
		[ValidateNotNullOrEmpty]
		public Types.Variable[] Variable { get; set; }

		/// <summary>
		/// The one or more PackageSnapshot instance to update on the server.
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Snapshot")]
		[ValidateNotNullOrEmpty]
		public Types.PackageSnapshot[] Snapshot { get; set; }

		/// <summary>
		/// The one or more Context instance to update on the server.
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Context")]
		[ValidateNotNullOrEmpty]
		public Types.Context[] Context { get; set; }

		/// <inheritdoc />
		protected override void ProcessRecord(GaldezoContext context)
		{
			if (Variable != null)
			{
				foreach (var variable in Variable)
				{
					if (ShouldProcess(variable.ID))
					{
						var source = variable.GetData();
						var patch = new VariableStatic()
						{
							Value = Value, 
							Sensitive = Sensitive,
						};

						WriteObject(source.Patch(patch, new HashSet<string> {nameof(API.Server.V3.VariableStatic.Value), nameof(API.Server.V3.Variable.Sensitive)}));
					}
				}
			}

			var ids = new HashSet<string>();
			if (ID != null)
			{
				foreach (var id in ID)
				{
					ids.Add(id);
				}
			}

			if (Snapshot != null)
			{
				foreach (var snapshot in Snapshot)
				{
					var snapshotID = snapshot.ID;
					if (ShouldProcess(snapshotID.ToString()))
					{
						foreach (var id in ids)
						{
							var source = snapshot.GetData().Variables;
							var sourceVariable = new VariableStatic(id)
							{
								Value = Value, 
								Sensitive = Sensitive,
							};

							WriteObject(source.Create(sourceVariable));
						}
					}
				}
			}

			if (Context != null)
			{
				foreach (var contextItem in Context)
				{
					var contextID = contextItem.ID;
					if (ShouldProcess(contextID.ToString()))
					{
						foreach (var id in ids)
						{
							var source = contextItem.GetData().Variables;
							var sourceVariable = new VariableStatic(id)
							{
								Value = Value, 
								Sensitive = Sensitive,
							};

							WriteObject(source.Create(sourceVariable));
						}
					}
				}
			}

			if (Variable == null && Snapshot == null && Context == null)
			{
				foreach (var id in ids)
				{
					var source = context.Root.Variables;
					var sourceVariable = new VariableStatic(id)
					{
						Value = Value,
						Sensitive = Sensitive,
					};

					WriteObject(source.Create(sourceVariable));
				}
			}
		}
	}
}
