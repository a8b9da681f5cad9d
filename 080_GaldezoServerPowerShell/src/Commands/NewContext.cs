/*
 * Defines a cmdlet that creates a context, either a filter-based one or a script-based one,
 * depending on which parameter set is bound. Filter is the default set and requires Filters.
 * Script requires both the -Script switch and ScriptContent. The remaining parameters are copied
 * onto whichever context type is built. The new context is created through the root Contexts
 * collection and the server's result is written out.
 */
using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet("New", "GaldezoContext", SupportsShouldProcess = true, DefaultParameterSetName = "Filter")]
    [OutputType("Context")]
    public class NewContext : BaseCmdlet
    {
        /// <summary>
        /// Backing field that starts true, so a context is enabled unless -Enabled $false is
        /// passed; Priority and Authenticator have no such default and start at 0 and false.
        /// </summary>
        private bool enabled = true;

        [Parameter(ParameterSetName = "Filter")]
        public SwitchParameter Filter { get; set; }

        /// <summary>
        /// Mandatory within the Script set, so -Script is always present whenever that set is
        /// bound; that is why ProcessRecord can branch on it alone.
        /// </summary>
        [Parameter(ParameterSetName = "Script", Mandatory = true)]
        public SwitchParameter Script { get; set; }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public bool Enabled
        {
            get => enabled;

            set => enabled = value;
        }

        [Parameter]
        public int Priority { get; set; }

        [Parameter]
        public bool Authenticator { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Script")]
        public string ScriptContent { get; set; }

        /// <summary>
        /// Mandatory only in the Filter set, so in the else branch Filters has always been bound.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Filter")]
        public ContextFilters Filters { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Name))
            {
                Context ctx = null;

                // The switch converts to true only when -Script is present; every other call,
                // including an explicit -Filter or neither switch, builds a ContextFilter.
                if (Script)
                {
                    ctx = new ContextScript
                    {
                        Name = Name,
                        Description = Description,
                        Authenticator = Authenticator,
                        Priority = Priority,
                        Enabled = Enabled,
                        Script = ScriptContent
                    };
                }
                else
                {
                    ctx = new ContextFilter
                    {
                        Name = Name,
                        Description = Description,
                        Authenticator = Authenticator,
                        Priority = Priority,
                        Enabled = Enabled,
                        Filters = Filters
                    };
                }

                if (ctx != null)
                {
                    WriteObject(context.Root.Contexts.Create(ctx));
                }
            }
        }
    }
}
