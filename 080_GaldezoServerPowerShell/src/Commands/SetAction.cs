/*
 * Partially updates actions. The bound parameters write straight into one shared API Action object
 * and record the changed property name. Each input action's data object is then patched with that
 * object and the name set, and the result is written out. The same field values therefore go to
 * every action in the run.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Set,"GaldezoAction",SupportsShouldProcess = true)]
	[OutputType("Action")]
	public class SetAction : BaseCmdlet
	{
		#region Variables
		private readonly HashSet<string> _propertiesToSend = new HashSet<string>();

		/// <summary>
		/// Parameter setters write straight into this object, so it holds exactly the values the
		/// caller bound. Unbound fields keep their defaults.
		/// </summary>
		private readonly API.Server.V3.Action _actionToSend = new API.Server.V3.Action();
		#endregion

		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Action[] Action { get; set; }

		[Parameter()]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get { return this._actionToSend.Name; }
			// nameof(_actionToSend.Name) gives "Name", the API property's own name, so the
			// recorded keys match the properties on Action.
			set { this._actionToSend.Name = value; this._propertiesToSend.Add(nameof(_actionToSend.Name)); }
		}

		[Parameter()]
		public bool Enabled
		{
			get { return this._actionToSend.Enabled; }
			set { this._actionToSend.Enabled = value; this._propertiesToSend.Add(nameof(_actionToSend.Enabled)); }
		}

		[Parameter()]
		public bool IgnoreErrors
		{
			get { return this._actionToSend.IgnoreErrors; }
			set { this._actionToSend.IgnoreErrors = value; this._propertiesToSend.Add(nameof(_actionToSend.IgnoreErrors)); }
		}

		[Parameter()]
		public System.Collections.Hashtable Settings
		{
			// Settings is stored as a dictionary. The getter rebuilds a Hashtable from it on each
			// read, and the setter converts the caller's Hashtable through
			// Types.Entity.ToDictionary.
			get { return Types.Entity.ToHashtable(this._actionToSend.Settings); }
			set { this._actionToSend.Settings = Types.Entity.ToDictionary(value); this._propertiesToSend.Add(nameof(_actionToSend.Settings)); }
		}

		[Parameter()]
		public ActionContext Context
		{
			get { return this._actionToSend.Context; }
			set { this._actionToSend.Context = value; this._propertiesToSend.Add(nameof(_actionToSend.Context)); }
		}
		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var action in this.Action)
			{
				if (ShouldProcess(action.Name))
				{
					this.WriteObject(action.GetData().Patch(this._actionToSend,this._propertiesToSend));
				}
			}
		}
	}
}
