/*
 * Partially updates action sets in the same way as the action cmdlet. Bound parameters fill one
 * shared API ActionSet and record their property names. Each input set's data object is then
 * patched with that object and the recorded names, and the returned set goes to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Set,"GaldezoActionSet",SupportsShouldProcess = true)]
	[OutputType("ActionSet")]
	public class SetActionSet : BaseCmdlet
	{
		#region Variables
		private readonly HashSet<string> _propertiesToSend = new HashSet<string>();

		/// <summary>
		/// Shared across all input sets. For example, -Enabled $false alone leaves only "Enabled"
		/// in the name set while Name, Collection, Frequency and Process keep their defaults.
		/// </summary>
		private readonly API.Server.V3.ActionSet _actionSetToSend = new API.Server.V3.ActionSet();
		#endregion


		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.ActionSet[] ActionSet { get; set; }

		[Parameter()]
		public string Name
		{
			get { return this._actionSetToSend.Name; }
			set { this._actionSetToSend.Name = value; this._propertiesToSend.Add(nameof(_actionSetToSend.Name)); }
		}

		[Parameter()]
		public string Collection
		{
			get { return this._actionSetToSend.Collection; }
			set { this._actionSetToSend.Collection = value; this._propertiesToSend.Add(nameof(_actionSetToSend.Collection)); }
		}

		[Parameter()]
		public bool Enabled
		{
			get { return this._actionSetToSend.Enabled; }
			set { this._actionSetToSend.Enabled = value; this._propertiesToSend.Add(nameof(_actionSetToSend.Enabled)); }
		}

		[Parameter()]
		public ActionSetFrequency Frequency
		{
			get { return this._actionSetToSend.Frequency; }
			set { this._actionSetToSend.Frequency = value; this._propertiesToSend.Add(nameof(_actionSetToSend.Frequency)); }
		}

		[Parameter()]
		public ActionSetProcess Process
		{
			get { return this._actionSetToSend.Process; }
			set { this._actionSetToSend.Process = value; this._propertiesToSend.Add(nameof(_actionSetToSend.Process)); }
		}
		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var actionSet in this.ActionSet)
			{
				if (ShouldProcess(actionSet.Name))
				{
					// The same template object and name set are passed for every action set, so
					// each receives identical changes.
					this.WriteObject(actionSet.GetData().Patch(this._actionSetToSend,this._propertiesToSend));
				}
			}
		}
	}
}
