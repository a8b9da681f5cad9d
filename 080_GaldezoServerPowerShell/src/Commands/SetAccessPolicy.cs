/*
 * Partially updates access policies. Every optional parameter setter stores its value and records
 * a key in _propertiesToSend. ProcessRecord then builds a patch object whose concrete API type
 * matches each policy's type and sends it with that key set to AccessPolicies.Patch. The updated
 * policy returned by Patch is written to the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Action = Galdezo.API.Server.V3.Action;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Set,"GaldezoAccessPolicy",SupportsShouldProcess = true)]
	[OutputType("AccessPolicy")]
	public class SetAccessPolicy : BaseCmdlet
	{
		/// <summary>
		/// Parameters are bound once for the whole pipeline run, so this set is shared by every
		/// policy processed. A parameter never bound adds no key.
		/// </summary>
		private readonly HashSet<string> _propertiesToSend = new HashSet<string>();

		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.AccessPolicy[] AccessPolicy { get; set; }

		[Parameter()]
		[ValidateNotNullOrEmpty]
		public string Name
		{
			get { return this._name; }
			// The recorded key is nameof(_name), which gives "_name". The other setters here
			// follow the same pattern with their own field names.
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
		[ValidateNotNullOrEmpty]
		public string ScriptContent
		{
			get { return this._scriptContent; }
			set { this._scriptContent = value; _propertiesToSend.Add(nameof(_scriptContent)); }
		}
		private string _scriptContent;

		[Parameter()]
		[ValidateNotNull]
		public string[] Privileges
		{
			get { return this._privileges; }
			set { this._privileges = value; _propertiesToSend.Add(nameof(_privileges)); }
		}
		private string[] _privileges;
		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var policy in this.AccessPolicy)
			{
				if (ShouldProcess(policy.Name))
				{
					API.Server.V3.AccessPolicy patch = null;

					// A role policy takes Name, Description and Privileges, and a script policy
					// takes Name, Description and ScriptContent. Parameters that don't apply to
					// the policy's type stay out of the patch object, though their keys may still
					// be in the set. A policy of neither type reaches Patch with patch still null.
					if (policy is Types.AccessPolicyRole)
					{
						patch = new API.Server.V3.AccessPolicyRole()
						{
							Name = this._name,
							Description = this._description,
							Privileges = this._privileges == null ? null : new HashSet<string>(this._privileges)
						};
					}
					else if (policy is Types.AccessPolicyScript)
					{
						patch = new API.Server.V3.AccessPolicyScript()
						{
							Name = this._name,
							Description = this._description,
							Script = this._scriptContent
						};
					}

					this.WriteObject(context.Root.AccessPolicies.Patch(policy.ID,patch,this._propertiesToSend));
				}
			}
		}
	}
}
