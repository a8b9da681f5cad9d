/*
 * Creates a tag under the context root and writes the created tag to the pipeline. Name and Type
 * are mandatory and positional, while Color, Description and Icon are optional. All of them write
 * straight into one request object, which is sent once confirmation for the tag name is given.
 */
using System;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Tag = Galdezo.API.Server.V3.Tag;
using Content = Galdezo.Server.PowerShell.Types.Content;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoTag", SupportsShouldProcess = true), OutputType("Tag")]
    public class NewTag : BaseCmdlet
    {
        readonly Tag internalObject = new Tag();
        
        [Parameter(Position = 0, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get { return internalObject.Name; } set { internalObject.Name = value; } }

        [Parameter(Position = 1, Mandatory = true), ValidateNotNull]
        public TagType Type { get { return internalObject.Type; } set { internalObject.Type = value; } }

        [Parameter, ValidateNotNullOrEmpty]
        public string Color { get { return internalObject.Color; } set { internalObject.Color = value; } }

        [Parameter]
        public string Description { get { return internalObject.Description; } set { internalObject.Description = value; } }

        /// <summary>
        /// Icon is held in API form. A null argument clears it through the null-conditional call,
        /// and the getter rebuilds a Content wrapper with Content.fromApi.
        /// </summary>
        [Parameter]
        public Content Icon { get { return Content.fromApi(internalObject.Icon); } set { internalObject.Icon = value?.GetData(); } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(internalObject.Name)) WriteObject(context.Root.Tags.Create(internalObject));
        }
    }
}
