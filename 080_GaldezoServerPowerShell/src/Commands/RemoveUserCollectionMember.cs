/*
 * Removes users from a user collection's Members. User binds by property name from piped objects,
 * and each user is confirmed under its name before removal.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet(VerbsCommon.Remove, "GaldezoUserCollectionMember", SupportsShouldProcess = true)]
	public class RemoveUserCollectionMember : BaseCmdlet
	{
		[Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
		[ValidateNotNull]
		public Types.UserCollection UserCollection { get; set; }

		[Parameter(Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true)]
		[ValidateNotNull]
		public Types.User[] User { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			foreach (var item in User)
			{
				if (ShouldProcess(item.Name))
					UserCollection.GetData().Members.Remove(item.GetIdentity() as Galdezo.API.Server.V3.User);
			}
		}
	}
}
