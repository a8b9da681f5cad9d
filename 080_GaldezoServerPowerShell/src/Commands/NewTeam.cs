/*
 * Creates a team under the context root from a mandatory name and an optional icon and
 * description, and writes the created team to the pipeline. The properties keep their values in
 * one request object, with the icon in API form. Nothing is sent unless confirmation for the team
 * name is given.
 */
using Galdezo.API.Server.V3;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Team = Galdezo.API.Server.V3.Team;
using Content = Galdezo.Server.PowerShell.Types.Content;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoTeam", SupportsShouldProcess = true), OutputType("Team")]
    public class NewTeam : BaseCmdlet
    {
        readonly Team internalObject = new Team();
        
        [Parameter(Position = 0, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get { return internalObject.Name; } set { internalObject.Name = value; } }

        [Parameter]
        public Content Icon { get { return Content.fromApi(internalObject.Icon); } set { internalObject.Icon = value?.GetData(); } }

        [Parameter]
        public string Description { get { return internalObject.Description; } set { internalObject.Description = value; } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(internalObject.Name)) WriteObject(context.Root.Teams.Create(internalObject));
        }
    }
}
