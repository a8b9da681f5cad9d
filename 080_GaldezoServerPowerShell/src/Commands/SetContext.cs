/*
 * Partially updates contexts. Setters store each bound value in a private field and record its
 * key. ProcessRecord builds a filter-based or script-based API context patch to match each input
 * context's type, then sends it with the key set to context.Root.Contexts.Patch. The updated
 * context returned is written to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Set,"GaldezoContext",SupportsShouldProcess = true)]
	[OutputType("AccessPolicy")]
	public class SetContext : BaseCmdlet
	{
		/// <summary>
		/// Shared by every context in the run. Only parameters actually bound add a key.
		/// </summary>
		private readonly HashSet<string> _propertiesToSend = new HashSet<string>();

		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Context[] Context { get; set; }

		[Parameter()]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get { return this._name; }
			set { this._name = value; _propertiesToSend.Add(nameof(_name)); }
		}
		private string _name;

		[Parameter()]
		public string Description
		{
			get { return this._description; }
			set { this._description = value; _propertiesToSend.Add(nameof(_description)); }
		}
		private string _description;

		[Parameter()]
		public int Priority
		{
			get { return this._priority; }
			// Priority, Authenticator and Enabled are value types. When not bound they go into the
			// patch as 0 or false, and their keys are absent from the set.
			set { this._priority = value; _propertiesToSend.Add(nameof(_priority)); }
		}
		private int _priority;

		[Parameter()]
		public bool Authenticator
		{
			get { return this._authenticator; }
			set { this._authenticator = value; _propertiesToSend.Add(nameof(_authenticator)); }
		}
		private bool _authenticator;

		[Parameter()]
		public bool Enabled
		{
			get { return this._enabled; }
			set { this._enabled = value; _propertiesToSend.Add(nameof(_enabled)); }
		}
		private bool _enabled;

		[Parameter()]
		[ValidateNotNullOrEmpty]
		public string ScriptContent
		{
			get { return this._scriptContent; }
			set { this._scriptContent = value; _propertiesToSend.Add(nameof(_scriptContent)); }
		}
		private string _scriptContent;

		[Parameter()]
		[ValidateNotNull]
		public ContextFilters Filters
		{
			get { return this._filters; }
			set { this._filters = value; _propertiesToSend.Add(nameof(_filters)); }
		}
		private ContextFilters _filters;
		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var entity in this.Context)
			{
				if (ShouldProcess(entity.Name))
				{
					API.Server.V3.Context patch = null;

					// Both branches copy the common fields. Filters go only into a ContextFilter
					// patch, and ScriptContent goes only into a ContextScript patch. A context of
					// neither type leaves patch as null.
					if (entity is Types.ContextFilter)
					{
						patch = new API.Server.V3.ContextFilter()
						{
							Name = this._name,
							Description = this._description,
							Enabled = this._enabled,
							Authenticator = this._authenticator,
							Priority = this._priority,
							Filters = this._filters
						};
					}
					else if (entity is Types.ContextScript)
					{
						patch = new API.Server.V3.ContextScript()
						{
							Name = this._name,
							Description = this._description,
							Enabled = this._enabled,
							Authenticator = this._authenticator,
							Priority = this._priority,
							Script = this._scriptContent
						};
					}

					// The patch is addressed by the input context's ID through the root Contexts
					// collection, not through the context's own data object.
					this.WriteObject(context.Root.Contexts.Patch(entity.ID,patch,this._propertiesToSend));
				}
			}
		}
	}
}
