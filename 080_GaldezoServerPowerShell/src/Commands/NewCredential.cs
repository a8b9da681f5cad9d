using System.Management.Automation;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Defines a cmdlet that creates a credential, either a static one that carries a password or a
    /// template one that carries a verify mode. The Static set is the default and requires
    /// Password. The Template set requires the -Template switch and may take Verify. ProcessRecord
    /// builds the matching credential type, creates it through the root Credentials collection, and
    /// writes the result out.
    /// </summary>
    [Cmdlet("New", "GaldezoCredential", SupportsShouldProcess = true, DefaultParameterSetName = "Static")]
    [OutputType("Credential")]
    public class NewCredential : BaseCmdlet
    {
        [Parameter(ParameterSetName = "Static")]
        public SwitchParameter Static { get; set; }

        [Parameter(ParameterSetName = "Template", Mandatory = true)]
        public SwitchParameter Template { get; set; }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string UserName { get; set; }

        /// <summary>
        /// ValidateNotNull rejects only null, so an empty string is accepted as a password here,
        /// unlike Name and UserName which also reject empty values.
        /// </summary>
        [Parameter(ParameterSetName = "Static", Mandatory = true)]
        [ValidateNotNull]
        public string Password { get; set; }

        [Parameter]
        public string Description { get; set; }

        /// <summary>
        /// Only bindable in the Template set, so a static credential never receives a verify
        /// setting.
        /// </summary>
        [Parameter(ParameterSetName = "Template")]
        public bool Verify { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(Name))
            {
                Credential cred = null;

                // True only when the Template set is bound, because -Template is mandatory there;
                // otherwise a static credential is built.
                if (Template)
                {
                    cred = new CredentialTemplate
                    {
                        Name = Name,
                        Verify = Verify ? CredentialVerify.IdentitySource : CredentialVerify.Disabled,
                        Description = Description,
                        Username = UserName
                    };
                }
                else
                {
                    cred = new CredentialStatic
                    {
                        Name = Name,
                        Password = Password,
                        Description = Description,
                        Username = UserName
                    };
                }

                if (cred != null)
                {
                    WriteObject(context.Root.Credentials.Create(cred));
                }
            }
        }
    }
}
