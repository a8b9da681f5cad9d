/*
 * Defines a cmdlet that creates one attribute on each entity it receives. The ID, Link and
 * Settings parameters fill a single template attribute that is reused for every entity. For each
 * entity, the cmdlet looks up that entity's attribute collection through
 * Types.Attribute.GetAttributes. A null result means the entity has no attributes and stops the
 * command with an exception. Otherwise the attribute is created in that collection and the result
 * is written out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet("New", "GaldezoAttribute", SupportsShouldProcess = true)]
    [OutputType("Attribute")]
    public class NewAttribute : BaseCmdlet
    {
        private readonly EntityAttribute attribute = new EntityAttribute();

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.Entity[] Entity { get; set; }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string ID
        {
            get => attribute.ID;

            set => attribute.ID = value;
        }

        [Parameter]
        public Types.Entity Link
        {
            // Link is stored as an API entity reference and wrapped back into a PowerShell entity
            // on read.
            get => Types.Entity.NewEntity(attribute.Link) as Types.Entity;

            // The `as` cast gives null when GetID returns anything other than an Entity<Guid>,
            // which leaves the attribute with no link.
            set => attribute.Link = Types.Entity.GetID(value) as API.Server.V3.Entity<Guid>;
        }

        [Parameter]
        public Hashtable Settings
        {
            get => Types.Entity.ToHashtable(attribute.Settings);

            set => attribute.Settings = Types.Entity.ToDictionary(value);
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Types.Entity entity in Entity)
            {
                // Confirmation is keyed on the attribute ID, not the entity, so with -Confirm the
                // same ID is asked about once per entity.
                if (ShouldProcess(attribute.ID))
                {
                    API.Server.V3.EntityAttributes attributes = Types.Attribute.GetAttributes(entity);

                    if (attributes == null)
                    {
                        // Throwing here ends ProcessRecord, so entities after the first one
                        // without attributes are not processed.
                        throw new ArgumentException(Resources.NoEntityAttributes, Resources.EntityUnsupported);
                    }

                    WriteObject(attributes.Create(attribute));
                }
            }
        }
    }
}
