/*
 * Defines a cmdlet that creates a device collection, either a static one or a dynamic one with an
 * optional script. Four parameter sets decide the shape. Static needs only Name. Dynamic needs
 * -Dynamic and Name. Filter adds Filters and Script adds Script, and both of those also require
 * -Dynamic. ProcessRecord builds the matching collection type, creates it through the root
 * DeviceCollections collection, and writes the result out.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet("New", "GaldezoDeviceCollection", SupportsShouldProcess = true)]
    [OutputType("DeviceCollection")]
    public class NewDeviceCollection : BaseCmdlet
    {
        /// <summary>
        /// -Dynamic is mandatory in every set except Static, so omitting it leaves Static as the
        /// only set whose mandatory parameters can be met by Name alone.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Filter")]
        [Parameter(Mandatory = true, ParameterSetName = "Script")]
        [Parameter(Mandatory = true, ParameterSetName = "Dynamic")]
        public SwitchParameter Dynamic { get; set; }

        /// <summary>
        /// Name is repeated on every set so it stays mandatory whichever set binds.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Static")]
        [Parameter(Mandatory = true, ParameterSetName = "Filter")]
        [Parameter(Mandatory = true, ParameterSetName = "Script")]
        [Parameter(Mandatory = true, ParameterSetName = "Dynamic")]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Filter")]
        public ContextFilters Filters { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Script")]
        public string Script { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Name))
            {
                DeviceCollection deviceCollection = null;

                // Dynamic.IsPresent separates the Static set from the three dynamic sets.
                if (Dynamic.IsPresent)
                {
                    API.Server.V3.Script script = null;

                    // Script and Filters sit in different parameter sets, so at most one is
                    // non-null. With the plain Dynamic set neither is bound, and the collection is
                    // created with a null script.
                    if (Script != null)
                    {
                        // A script string becomes a value script, while a filter set becomes a
                        // filter script; both are stored in the same Script property of the
                        // dynamic collection.
                        script = new EnvironmentContextScriptValue
                        {
                            Value = Script
                        };
                    }
                    else if (Filters != null)
                    {
                        script = new EnvironmentContextScriptFilter
                        {
                            Filters = Filters
                        };
                    }

                    deviceCollection = new DeviceCollectionDynamic
                    {
                        Name = Name,
                        Description = Description,
                        Script = script
                    };
                }
                else
                {
                    deviceCollection = new DeviceCollectionStatic
                    {
                        Name = Name,
                        Description = Description
                    };
                }

                WriteObject(context.Root.DeviceCollections.Create(deviceCollection));
            }
        }
    }
}
