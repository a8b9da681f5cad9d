using System.Management.Automation;
using System.Collections.Generic;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoPackageShortcut", SupportsShouldProcess = true), OutputType(new string[] { "PackageShortcut" })]
    public class SetPackageShortcut : BaseCmdlet
    {
        #region Parameters
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public PackageShortcut[] Shortcut { get; set; }

        /// <summary>
        /// Gets or sets the name of the new shortcut.
        /// </summary>
        [Parameter()]
        public string Name 
        {
            get => this.Source.Name;
            set
            {
                this.Source.Name = value;
                this.ShouldSet.Add(nameof(this.Name));
            }
        }

        /// <summary>
        /// Gets or sets the description for this shortcut.
        /// </summary>
        [Parameter()]
        public string Description
        {
            get => this.Source.Description;
            set
            {
                this.Source.Description = value;
                this.ShouldSet.Add(nameof(this.Description));
            }
        }

        /// <summary>
        /// Gets or sets the flag determining if this shortcut is enabled.
        /// </summary>
        [Parameter()]
        public bool Enabled
        {
            get => this.Source.Enabled;
            set
            {
                this.Source.Enabled = value;
                this.ShouldSet.Add(nameof(this.Enabled));
            }
        }

        /// <summary>
        /// Gets or sets the icon for this shortcut.
        /// </summary>
        [Parameter()]
        public Content Icon
        {
            get => Content.fromApi(this.Source.Icon);
            set
            {
                this.Source.Icon = value?.GetData();
                this.ShouldSet.Add(nameof(this.Icon));
            }
        }

        #endregion

        #region Backing Field
        /// <summary>
        /// The set of parameters that have been explicitly set.
        /// </summary>
        private readonly HashSet<string> ShouldSet = new HashSet<string>();

        /// <summary>
        /// The shortcut values to patch.
        /// </summary>
        private readonly API . Server . V3 . PackageShortcut Source = new API.Server.V3.PackageShortcut();
        #endregion

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var target in this.Shortcut)
            {
                if (this.ShouldProcess(target.Name ?? target.ID))
                {
                    this.WriteObject(target.GetData().Patch(this.Source, this.ShouldSet));
                }
            }
        }
    }
}
