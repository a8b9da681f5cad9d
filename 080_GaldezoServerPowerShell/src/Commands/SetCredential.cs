/*
 * Partially updates credentials. Setters store bound values and record their keys, and
 * ProcessRecord builds a static or template API credential patch that matches each input
 * credential. The patch is sent with the recorded keys to context.Root.Credentials.Patch, and the
 * updated credential is written out.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Set,"GaldezoCredential",SupportsShouldProcess = true)]
	[OutputType("Credential")]
	public class SetCredential : BaseCmdlet
	{
		private readonly HashSet<string> _propertiesToSend = new HashSet<string>();

		#region Parameters
		[Parameter(Position = 0,ValueFromPipeline = true,Mandatory = true)]
		[ValidateNotNullOrEmpty]
		public Types.Credential[] Credential { get; set; }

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
		[ValidateNotNullOrEmpty]
		public string UserName
		{
			get { return this._userName; }
			set { this._userName = value; _propertiesToSend.Add(nameof(_userName)); }
		}
		private string _userName;

		/// <summary>
		/// ValidateNotNull rejects $null but, unlike UserName, accepts an empty string.
		/// </summary>
		[Parameter()]
		[ValidateNotNull]
		public string Password
		{
			get { return this._password; }
			set { this._password = value; _propertiesToSend.Add(nameof(_password)); }
		}
		private string _password;

		[Parameter()]
		public bool Verify
		{
			get { return this._verify; }
			set { this._verify = value; _propertiesToSend.Add(nameof(_verify)); }
		}
		private bool _verify;
		#endregion


		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var credential in this.Credential)
			{
				if (ShouldProcess(credential.Name))
				{
					API.Server.V3.Credential patch = null;

					// Password goes only into a static credential patch, and Verify goes only into
					// a template patch. A credential of neither type leaves patch as null.
					if (credential is Types.CredentialStatic)
					{
						patch = new API.Server.V3.CredentialStatic()
						{
							Name = this._name,
							Password = this._password,
							Description = this._description,
							Username = this._userName
						};
					}
					else if (credential is Types.CredentialTemplate)
					{
						patch = new API.Server.V3.CredentialTemplate()
						{
							Name = this._name,
							Description = this._description,
							Username = this._userName,
							Verify = this._verify ? CredentialVerify.IdentitySource : CredentialVerify.Disabled
						};
					}

					this.WriteObject(context.Root.Credentials.Patch(credential.ID,patch,this._propertiesToSend));
				}
			}
		}
	}
}
