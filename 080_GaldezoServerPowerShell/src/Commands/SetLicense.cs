/*
 * Updates one or more license records, sending only the properties the caller named. Each setter
 * writes into one shared API license payload and records a lower-case field name. ProcessRecord
 * then calls Patch on context.Root.Licenses with each piped license's ID, that payload and the
 * name set, and writes each result to the pipeline.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Management.Automation;
using License = Galdezo.Server.PowerShell.Types.License;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoLicense", SupportsShouldProcess = true)]
    [OutputType("License")]
    public class SetLicense : BaseCmdlet
    {
        /// <summary>
        /// Shared by every piped license; it holds only names of parameters that were bound, so an
        /// unbound property is absent from the set even though the payload still has a default
        /// value for it.
        /// </summary>
        private readonly HashSet<string> _DirtyFields = new HashSet<string>();
        private readonly API.Server.V3.License _License = new API.Server.V3.License();

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public License[] License { get; set; }
        [Parameter]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get { return this._License.Name; }
            set
            {
                this._License.Name = value;
                _DirtyFields.Add("name");
            }
        }

        [Parameter]
        public LicenseType Type
        {
            get { return this._License.Type; }
            set
            {
                this._License.Type = value;
                _DirtyFields.Add("type");
            }
        }

        [Parameter]
        public LicenseUnit Unit
        {
            get { return this._License.Unit; }
            set
            {
                this._License.Unit = value;
                _DirtyFields.Add("unit");
            }
        }

        /// <summary>
        /// If -Count is not bound, the payload keeps 0 here, but "count" is not listed, so that 0
        /// travels with the payload without being named as a change.
        /// </summary>
        [Parameter]
        public int Count
        {
            get { return this._License.Count; }
            set
            {
                this._License.Count = value;
                _DirtyFields.Add("count");
            }
        }

        /// <summary>
        /// Cost is a string rather than a number, so its text is placed in the payload unchanged.
        /// </summary>
        [Parameter]
        public string Cost
        {
            get { return this._License.Cost; }
            set
            {
                this._License.Cost = value;
                _DirtyFields.Add("cost");
            }
        }

        [Parameter]
        public string Description
        {
            get { return this._License.Description; }
            set
            {
                this._License.Description = value;
                _DirtyFields.Add("description");
            }
        }

        [Parameter]
        public string LicenseKey
        {
            get { return this._License.LicenseKey; }
            set
            {
                this._License.LicenseKey = value;
                // Field names are all lower case, and LicenseKey becomes "licensekey" with no
                // separator.
                _DirtyFields.Add("licensekey");
            }
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var license in License)
            {
                // Confirmation uses the license name, while the patch itself is addressed by ID.
                if (ShouldProcess(license.Name))
                {
                    // The same payload is used for every item, so -Count 5 with three licenses
                    // piped in sends 5 and "count" for each of the three.
                    WriteObject(context.Root.Licenses.Patch(license.ID, this._License, _DirtyFields));
                }
            }
        }
    }
}
