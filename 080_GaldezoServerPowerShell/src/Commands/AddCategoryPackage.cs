/*
 * Adds one or more packages to a category's entity list by appending each package's underlying API
 * object to the API object wrapped by the Category. Each package is checked by ShouldProcess on
 * its own, so -WhatIf or a declined -Confirm skips only that package.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Add, "GaldezoCategoryPackage", SupportsShouldProcess = true)]
    public class AddCategoryPackage : BaseCmdlet
    {
        private Types.Category _category;

        private Types.Package[] _package;

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Types.Category Category
        {
            get => _category;
            set => _category = value;
        }

        [Parameter(Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true), ValidateNotNull]
        public Types.Package[] Package
        {
            get => _package;
            set => _package = value;
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var item in Package)
            {
                if (ShouldProcess(item?.Name))
                    Category.GetData().Entities.Add(item.GetData());
            }
        }
    }
}
