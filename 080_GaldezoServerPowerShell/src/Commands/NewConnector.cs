/*
 * Creates one connector on the server from cmdlet parameters. Each parameter property reads and
 * writes a field of a single API connector object that starts with defaults, so parameter binding
 * fills that object directly. Target and Settings are converted between the PowerShell wrapper
 * types and the API types on the way in and on the way out. ProcessRecord sends the finished
 * object to the Connectors collection and writes back what Create returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoConnector", SupportsShouldProcess = true)]
    [OutputType(new[] {"Connector"})]
    public class NewConnector : BaseCmdlet
    {
        // These defaults apply when a parameter is not bound: the connector is enabled, Settings
        // is an empty dictionary rather than null, and the package type is unmanaged.
        private readonly global::Galdezo.API.Server.V3.Connector connector = new global::Galdezo.API.Server.V3.Connector(){ Enabled = true, Settings = new Dictionary<string,object>(),PackageType = ConnectorPackageType.Unmanaged };

        #region PowerShell Properties
        [Parameter(Position = 0, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Name
        {
            get => connector.Name;
            set => connector.Name = value;
        }

        [Parameter(Position = 1, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Type
        {
            get => connector.Type;
            set => connector.Type = value;
        }

        [Parameter()]
        public ConnectorMethod Method
        {
            get => connector.Method;
            set => connector.Method = value;
        }

        [Parameter()]
        public ConnectorDirection Direction
        {
            get => connector.Direction;
            set => connector.Direction = value;
        }

        [Parameter()]
        public Entity Target
        {
            get => Entity.NewEntity(connector.Target) as Entity;
            // The result of Entity.GetID is cast with as, so a value that is not an Entity<Guid>
            // leaves Target null instead of throwing.
            set => connector.Target = Entity.GetID(value) as Galdezo.API.Server.V3.Entity<Guid>;
        }

        [Parameter()]
        public ConnectorPackageType PackageType
        {
            get => connector.PackageType;
            set => connector.PackageType = value;
        }

        [Parameter()]
        public string Prefix
        {
            get => connector.Prefix;
            set => connector.Prefix = value;
        }

        [Parameter()]
        public string Description
        {
            get => connector.Description;
            set => connector.Description = value;
        }

        [Parameter()]
        public bool Enabled
        {
            get => connector.Enabled;
            set => connector.Enabled = value;
        }

        [Parameter()]
        [ValidateNotNull()]
        public Hashtable Settings
        {
            get => Entity.ToHashtable(connector.Settings);
            // ValidateNotNull keeps a null table out. The Hashtable replaces the default empty
            // dictionary with one built by Entity.ToDictionary; it is not merged into it.
            set => connector.Settings = Entity.ToDictionary(value);
        }
        #endregion

        protected override void ProcessRecord( GaldezoContext context )
        {           
            // With -WhatIf, or when -Confirm is declined, nothing is created and nothing is
            // written to the pipeline.
            if( ShouldProcess(connector.Name) )
                WriteObject( context.Root.Connectors.Create(connector) );
        }
    }
}
