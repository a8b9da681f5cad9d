/*
 * Updates one or more mail server definitions, sending only the settings the caller named. Each
 * setter copies its value into one shared API mail server payload and adds the matching lower-case
 * field name to _DirtyFields; the credential setter fills two fields at once. ProcessRecord then
 * patches each piped server by ID on context.Root.MailServers with that payload and set, and
 * writes each result to the pipeline.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Management.Automation;
using MailServer = Galdezo.Server.PowerShell.Types.MailServer;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoMailServer", SupportsShouldProcess = true)]
    [OutputType("MailServer")]
    public class SetMailServer : BaseCmdlet
    {
        /// <summary>
        /// Reused across all piped servers, so each server receives the same list of changed
        /// fields.
        /// </summary>
        private readonly HashSet<string> _DirtyFields = new HashSet<string>();
        private readonly API.Server.V3.MailServer _MailServer = new API.Server.V3.MailServer();

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public MailServer[] MailServer { get; set; }
        [Parameter]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get { return this._MailServer.Name; }
            set
            {
                this._MailServer.Name = value;
                _DirtyFields.Add("name");
            }
        }

        [Parameter]
        [ValidateNotNullOrEmpty()]
        public string From
        {
            get { return this._MailServer.From; }
            set
            {
                this._MailServer.From = value;
                _DirtyFields.Add("from");
            }
        }

        /// <summary>
        /// A bool parameter rather than a switch, so the caller can pass -Secure $false and still
        /// have "secure" marked as changed.
        /// </summary>
        [Parameter]
        public bool Secure
        {
            get { return this._MailServer.Secure; }
            set
            {
                this._MailServer.Secure = value;
                _DirtyFields.Add("secure");
            }
        }

        [Parameter]
        [ValidateNotNullOrEmpty()]
        public string Server
        {
            get { return this._MailServer.Server; }
            set
            {
                this._MailServer.Server = value;
                _DirtyFields.Add("server");
            }
        }

        /// <summary>
        /// If -Port is not bound, the payload keeps 0 here, but "port" is not listed in the changed
        /// fields.
        /// </summary>
        [Parameter]
        public int Port
        {
            get { return this._MailServer.Port; }
            set
            {
                this._MailServer.Port = value;
                _DirtyFields.Add("port");
            }
        }

        [Parameter]
        public int Priority
        {
            get { return this._MailServer.Priority; }
            set
            {
                this._MailServer.Priority = value;
                _DirtyFields.Add("priority");
            }
        }

        [Parameter]
        [ValidateNotNull()]
        public PSCredential Credential
        {
            // Rebuilds a credential from the stored user name alone; the stored password is not
            // put into the returned object.
            get { return new PSCredential(this._MailServer.Username, null); }
            set
            {
                // GetNetworkCredential gives the password as plain text, which is stored in the
                // payload. Both names are marked together, so a credential change always sends
                // both the user name and the password.
                this._MailServer.Username = value.UserName;
                this._MailServer.Password = value.GetNetworkCredential().Password;
                _DirtyFields.Add("username");
                _DirtyFields.Add("password");
            }
        }

        [Parameter]
        public string Description
        {
            get { return this._MailServer.Description; }
            set
            {
                this._MailServer.Description = value;
                _DirtyFields.Add("description");
            }
        }

        [Parameter]
        public bool Enabled
        {
            get { return this._MailServer.Enabled; }
            set
            {
                this._MailServer.Enabled = value;
                _DirtyFields.Add("enabled");
            }
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var mailServer in MailServer)
            {
                // Confirmation uses the server's name, while Patch is addressed by mailServer.ID;
                // a declined server produces no output.
                if (ShouldProcess(mailServer.Name))
                {
                    WriteObject(context.Root.MailServers.Patch(mailServer.ID, this._MailServer, _DirtyFields));
                }
            }
        }
    }
}
