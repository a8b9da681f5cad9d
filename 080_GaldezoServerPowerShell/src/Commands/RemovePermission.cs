/*
 * Deletes permissions from one of two inputs. For identities, each identity's ID is passed to the
 * context root's Permissions.Delete. For permission objects, each one's underlying data is
 * deleted. The two inputs sit in separate parameter sets, and Permission is the default when
 * PowerShell cannot tell which applies.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoPermission", SupportsShouldProcess = true, DefaultParameterSetName = "Permission" ) ]
    public class RemovePermission :BaseCmdlet
    {
        /// <summary>
        /// No Position is set, so the value must come from the pipeline or be given by name.
        /// </summary>
        [ Parameter( Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Identity" ) ]
        [ ValidateNotNull ]
        public Identity[] Identity { get; set; }

        [ Parameter( Mandatory = true, ValueFromPipeline = true, ParameterSetName = "Permission" ) ]
        [ ValidateNotNull ]
        public Permission[] Permission { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            if( this.Identity != null )
            {
                foreach( var identity in this.Identity )
                {
                    if( this.ShouldProcess( identity.Name ) )
                    {
                        context.Root.Permissions.Delete( identity.ID );
                    }
                }
            }
            if( this.Permission != null )
            {
                foreach( var permission in this.Permission )
                {
                    // Falls back to the permission ID when there is no identity or the identity
                    // has no display name.
                    if( this.ShouldProcess( permission.Identity?.DisplayName ?? permission.ID ) )
                    {
                        permission.GetData().Delete();
                    }
                }
            }
        }
    }
}
