/*
 * Builds the list of shortcut icon entries for enabled workspace items and passes it to the user
 * host. Execute first resolves the environment token and returns early, with a debug log, when the
 * user host, workspace or zone is missing. When native icons are turned off in configuration,
 * nothing is collected and an empty list is still sent. Icon read failures are logged per item and
 * do not stop the loop. Execute returns null on every path.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Cache;

using Galdezo.Logger;



namespace Galdezo.Agent.BLL.TaskHandlers
{
    /// <summary>
    /// Update cached package icons
    /// </summary>
    public sealed class PackageIcons : Task
    {

        public PackageIcons(
            ExecuteContext context
        )
        :
        base( context )
        {

            // Sets the progress text once, when the task is constructed.
            Context.Progress.Action = "Set cached icons";

        }

        protected override Dictionary<string, object>? Execute()
        {

            var token = EnvironmentContextToken.Get( Context.Environment, false );

            // The host is the only consumer of the list, so there is nothing to do without it.
            if ( token?.UserHost is null )
            {

                LogManager.Write( LogLevel.Debug, "Galdezo User Manager not available" );

                return null;

            }

            if ( token?.Workspace is null )
            {

                LogManager.Write( LogLevel.Debug, "Workspace not available" );

                return null;

            }

            if ( token.Zone is null )
            {

                LogManager.Write( LogLevel.Debug, "Zone not available" );

                return null;

            }

            var icons = new List<PackageIcon>();

            // With native icons disabled, the list stays empty but still reaches
            // UpdatePackageIcons below.
            if ( Configuration.Zone.NativeIcons.Enabled )
            {

                // In primary-only mode, a non-primary workspace returns here, so
                // UpdatePackageIcons is never called for it.
                if ( Configuration.Zone.NativeIcons.Primary && !token.Workspace.Primary )
                {

                    return null;

                } // if

                LogManager.Write( LogLevel.Debug, "Collecting native icons for workspace" );

                foreach ( var item in token.Workspace.Items.List() )
                {

                    if ( !item.Enabled )
                    {

                        continue;

                    } // if

                    // An item with no placement flag set gets no entry at all.
                    if (

                        !item.Icons.Desktop &&
                        !item.Icons.Taskbar &&
                        !item.Icons.StartMenu &&
                        !item.Icons.MacDesktop

                    )
                    {

                        continue;

                    } // if

                    // Stays null when the item has no icon, when reading returns null, or when
                    // reading throws; the entry is still added with a null Icon.
                    string? bytes = null;

                    if ( item.Icon is not null )
                    {

                        try
                        {

                            bytes = item.Icon.AsIcon();

                            if ( bytes is null )
                            {

                                LogManager.Write( LogLevel.Warning, $"Icon ({item.Icon.ID}) is unable to be read for workspace item ({item.ID})" );

                            } // if

                        }
                        catch ( Exception e )
                        {

                            LogManager.Write( LogLevel.Warning, $"Icon ({item.Icon.ID}) is unable to be read for workspace item ({item.ID}", e );

                        } // catch

                    } // if

                    icons.Add(
                        new PackageIcon(
                            item.ID
                        )
                        {

                            Name = item.Name,
                            Icon = bytes,
                            Desktop = item.Icons.Desktop,
                            StartMenu = item.Icons.StartMenu,
                            TaskBar = item.Icons.Taskbar,
                            MacDesktop = item.Icons.MacDesktop

                        }

                    );

                } // foreach

            } // if

            // Sends every collected entry in one call.
            token.UserHost.UpdatePackageIcons( icons );

            return null;

        }

    } // PackageIcons

} // Galdezo.Agent.BLL.TaskHandlers
