using System;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Adds a new tag entity instance.
    /// </summary>
    [Cmdlet( VerbsCommon.Add, "GaldezoTagEntity", SupportsShouldProcess = true )]
    public class AddTagEntity : BaseCmdlet
    {
        private Tag tag;
        private Entity[] entity;

        /// <summary>
        /// Specifies the type of tag to add this entity to.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNull]
        public Tag Tag { get => tag; set => tag = value; }

        /// <summary>
        /// Specifies the type of entity to add to this tag.
        /// </summary>
        [Parameter( Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true ), ValidateNotNull]
        public Entity[] Entity { get => entity; set => entity = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach ( Entity current in Entity )
            {
                if ( ShouldProcess( current is Types.Entity<Guid> ? ( ( Types.Entity<Guid> ) current ).ID.ToString( ) : null ) )
                    Tag.GetData().Entities.Add( Types.Entity.GetID( current ) as API.Server.V3.Entity<Guid> );
            }
        }
    }
}
