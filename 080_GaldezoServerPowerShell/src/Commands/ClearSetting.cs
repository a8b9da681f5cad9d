/*
 * Deletes settings in two phases. Each pipeline record is resolved to server-side setting objects
 * and collected first, either directly from Setting input or by looking up each ID in the settings
 * of a context, server, device or the root. Only at the end of the pipeline is each collected
 * setting confirmed through ShouldProcess by its ID and then deleted.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using Context = Galdezo.Server.PowerShell.Types.Context;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Deletes the selected settings.
    /// </summary>
    [Cmdlet( VerbsCommon.Clear, "GaldezoSetting", SupportsShouldProcess = true )]
    [OutputType( "Setting" )]
    public class ClearSetting : BaseCmdlet
    {
        private Types.Setting[] setting;
        private Context context;
        private Types.Server server;
        private Types.Device device;
        private string[] id;

        /// <summary>
        /// Specifies the settings to clear.
        /// </summary>
        [Parameter( Position = 0, ParameterSetName = "Setting", ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public Types.Setting[] Setting { get => setting; set => setting = value; }

        /// <summary>
        /// Specifies the context to delete the settings for.
        /// </summary>
        [Parameter( Position = 0, ParameterSetName = "Context", ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public Context Context { get => context; set => context = value; }

        /// <summary>
        /// Specifies the server to delete the settings for.
        /// </summary>
        [Parameter( Position = 0, ParameterSetName = "Server", ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public Types.Server Server { get => server; set => server = value; }

        /// <summary>
        /// Specifies the device to delete the settings for.
        /// </summary>
        [Parameter( Position = 0, ParameterSetName = "Device", ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public Types.Device Device { get => device; set => device = value; }

        /// <summary>
        /// Specifies the name of the settings to delete.
        /// </summary>
        [Parameter( Position = 1, ParameterSetName = "Context", Mandatory = true ), Parameter( Position = 1, ParameterSetName = "Server", Mandatory = true ), Parameter( Position = 1, ParameterSetName = "Device", Mandatory = true ), Parameter( Position = 0, ParameterSetName = "Zone", Mandatory = true ), ValidateNotNullOrEmpty]
        public string[] ID { get => id; set => id = value; }

        /// <summary>
        /// Runs once per pipeline record, so resolved can grow across many inputs; Setting input
        /// takes precedence over ID.
        /// </summary>
        protected override void ProcessRecord( GaldezoContext context )
        {
            if ( Setting != null )
            {
                foreach ( Types.Setting setting in Setting )
                    resolved.Add( setting.GetData() );
            }
            else if ( ID != null )
            {
                // Here context is the GaldezoContext parameter, which hides the Context-typed
                // field; the root settings are the default, used in the Zone parameter set where
                // only ID is bound.
                Settings settings = context.Root.Settings;

                // Context, Server and Device each belong to a different parameter set, so at most
                // one is bound and this chain picks the owner of the settings.
                if ( Context != null )
                    settings = Context.GetData().Settings;

                else if ( Server != null )
                    settings = Server.GetData().Settings;

                else if ( Device != null )
                    settings = Device.ReleaseSerializationObject().Settings;

                foreach ( string id in ID )
                    resolved.Add( settings.Get( id ) );
            }
        }

        /// <summary>
        /// Deletion waits until EndProcessing, so every input is resolved before the first setting
        /// is removed.
        /// </summary>
        protected override void Postprocess( GaldezoContext context )
        {
            foreach ( API.Server.V3.Setting setting in resolved )
            {
                if ( ShouldProcess( setting.ID ) )
                    setting.Delete( );
            }
        }

        /// <summary>
        /// Shared by ProcessRecord and Postprocess for the lifetime of this cmdlet invocation; it
        /// holds the same setting twice if that setting was given twice.
        /// </summary>
        private readonly List<API.Server.V3.Setting> resolved = new List<API.Server.V3.Setting>( );
    }
}
