/*
 * Resets the workspaces of users on the server, and Items and Settings are passed through to
 * choose what is reset. Users can be given as user objects, as raw ID strings or as identity
 * references, each in its own parameter set. ProcessRecord only collects IDs into one set shared
 * across all pipeline input. Postprocess then makes one ResetWorkspace call for each distinct ID.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using User = Galdezo.Server.PowerShell.Types.User;
using IdentityRef = Galdezo.Server.PowerShell.Types.IdentityRef;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet( VerbsCommon.Reset, "GaldezoUserWorkspace", SupportsShouldProcess = true )]
    [OutputType( new[] { "PackageSnapshot" } )]
    public class ResetUserWorkspace : BaseCmdlet
    {
        // The set removes duplicates with the default case-sensitive string comparison. Piping the
        // ID u1 twice plus a user whose ID is u1 gives one reset, but U1 would give a second
        // reset.
        private readonly HashSet<string> identities = new HashSet<string>();

        #region PowerShell Properties
        private User[] users;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true, ParameterSetName = "User" )]
        [ValidateNotNullOrEmpty()]
        public User[] User
        {
            get => users;
            set => users = value;
        }

        private string[] ids;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true, ParameterSetName = "ID" )]
        [ValidateNotNullOrEmpty()]
        public string[] ID
        {
            get => ids;
            set => ids = value;
        }

        private IdentityRef[] identityRefs;
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true, ParameterSetName = "Reference" )]
        [ValidateNotNullOrEmpty()]
        public IdentityRef[] IdentityRef
        {
            get => identityRefs;
            set => identityRefs = value;
        }

        private bool items;
        [Parameter()]
        public bool Items
        {
            get => items;
            set => items = value;
        }

        private bool settings;
        [Parameter()]
        public bool Settings
        {
            get => settings;
            set => settings = value;
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {
            if( ID != null )
                foreach( var i in ID )
                    identities.Add(i);

            if( User != null )
                foreach( var u in User )
                    identities.Add(u.ID);

            if( IdentityRef != null )
                foreach( var r in IdentityRef )
                    if( r.Type == IdentityType.User)
                        identities.Add(r.ID);
        }

        protected override void Postprocess( GaldezoContext context )
        {
            foreach( var id in identities )
            {
                // Items and Settings are the same for every ID, and both are false when they are
                // not given.
                context.Root.Users.ResetWorkspace(Items,Settings,id);
            }
        }
    }
}
