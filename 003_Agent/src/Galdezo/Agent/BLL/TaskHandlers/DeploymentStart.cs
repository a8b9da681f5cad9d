/*
 * Runs one package's install step as an agent task. The constructor builds a child execution
 * context that combines the caller's variables with the supplied ones. Execute skips a package
 * that is disabled or whose snapshot filters reject that context. Otherwise it records the package
 * ID as the deployed version in user configuration, runs the snapshot's Install action set and
 * then clears the client deployment flags. An AgentException is handled by its ResumeAction: skip,
 * shutdown-requested resume and continue end the task normally, and any other action rethrows.
 */
using Galdezo.Logger;
using Galdezo.Agent.Config;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.BLL.TaskHandlers;

public sealed class DeploymentStart : Task
{
    private readonly Package                              _package;
    private readonly PackageSnapshot                      snapshot;
    private readonly bool                                 useSessionSnapshot;

    /// <summary>
    /// Exposes the package identity as a nested dictionary shaped like { "package": { "ID":
    /// &lt;guid&gt; } }, because nameof produces the literal key "ID".
    /// </summary>
    public sealed override Dictionary<string, object> Settings
    {
        get
        {
            return new Dictionary<string, object>
                   {
                       [ "package" ] = new Dictionary<string, object>
                                       {
                                           [ nameof( Package.ID ) ] = _package.ID
                                       }
                   };
        }
    }

    internal Guid PackageId => _package.ID;


    /// <summary>
    /// The base constructor receives the context from MakeContext before any field here is
    /// assigned, which is why MakeContext is static and cannot read the package or snapshot.
    /// </summary>
    internal DeploymentStart( ExecuteContext context,
                              Package        package,
                              PackageSnapshot snapshot,
                              VariableSet    variables,
                              ExecuteContextStage stage,
                              bool           useSessionSnapshot):
        base(MakeContext(context, variables, stage), null)
    {
        _package = package;
        this.snapshot = snapshot;
        this.useSessionSnapshot = useSessionSnapshot;

        this.Context.Progress.Action = "Starting package: "+package.Name;
    }


    /// <summary>
    /// Refreshes the user host's window handle when the caller's environment has a process. It then
    /// returns a new context with the caller's progress, the given stage and a VariableSet
    /// combining the caller's variables with one built from the supplied set; a null set adds
    /// nothing.
    /// </summary>
    private static ExecuteContext MakeContext(ExecuteContext context, VariableSet variables, ExecuteContextStage stage)
    {
        // The null-conditional covers both a missing Environment and a missing Process, and the
        // type pattern skips hosts that are not a UserHost.
        if (context.Environment?.Process != null)
        {
            if (context.Environment.UserHost is UserHost userHost)
            {
                userHost.RefreshWindowHandle(context.Environment.Process, true);
            }
        }

        VariableSet vars = new VariableSet(context.Variables, variables != null ? new VariableSet(variables) : null);

        return new ExecuteContext(context, context.Progress, vars, false, stage, null);
    }


    private Dictionary<string, object> HandleResult()
    {
        return null;
    }


    protected sealed override Dictionary<string, object> Execute()
    {
        if (!_package.Enabled)
        {
            LogManager.Write( LogLevel.Info, $"Skipping package '{_package.Name}' ({_package.ID}) because it is not enabled!");

            return HandleResult();
        }

        // Filters are checked against this task's own context from MakeContext, not against the
        // caller's context.
        if (!snapshot.Filters.Matches(this.Context))
        {
            LogManager.Write( LogLevel.Info, $"Skipping package '{_package.Name}' ({_package.ID}) because filters do not match!");

            return HandleResult();
        }

        LogManager.Write( LogLevel.Info, $"Starting package '{_package.Name}' ({_package.ID}) execution");

        // Resuming from a session snapshot keeps the stored action states; otherwise ResetAll
        // clears them before the install runs.
        if (!useSessionSnapshot)
        {
            _package.ActionStates.ResetAll( this.Context );
        }

        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
        if (LogManager.HasLogLevel( LogLevel.Debug ))
        {
            // Writes one log line per variable of the derived context, and only when Debug logging
            // is enabled.
            foreach (var kvp in this.Context.Variables.ToDictionary())
            {
                LogManager.Write( LogLevel.Debug, $"  - Variable: '{kvp.Key}' = '{kvp.Value}'" );
            }
        }

        try
        {
            // The deployed version is written before the install actions run, so it is already
            // recorded if they throw. A missing or non-dictionary "package" entry is first
            // replaced by an empty dictionary.
            Configuration.Patch( ConfigurationType.User,
                                 dict =>
                                 {
                                     if ( !dict.TryGetValue("package", out var packageVal) ||
                                          packageVal is not Dictionary<string, object> package )
                                     {
                                         dict["package"] = package = new Dictionary<string, object>();
                                     }

                                     package[ "deployedVersion" ] = _package.ID;
                                 }
                               );

            // An AgentException thrown here goes to the handler below and skips the success patch
            // that follows.
            snapshot.ExecuteActionSet( this.Context, ActionSetType.Install, null );

            Configuration.Patch( ConfigurationType.User,
                                 dict =>
                                 {
                                     // The in-memory deployment mode is switched off inside the
                                     // patch callback, together with the isDeploying flag.
                                     Agent.DeploymentMode = Shared.DeploymentMode.Disabled;

                                     if ( !dict.TryGetValue( "client", out var clientVal ) ||
                                          clientVal is not Dictionary<string, object> client )
                                     {
                                         dict[ "client" ] = client = new Dictionary<string, object>();
                                     }

                                     client[ "isDeploying" ] = false;
                                     client.Remove( "deploymentTimer" );
                                 }
                               );
        }
        catch (AgentException exception)
        {
            // The clean-up patch is best effort: any exception it throws is discarded, so the
            // ResumeAction switch still runs.
            try
            {
                // A shutdown-requested resume leaves the deployment mode and the client entries as
                // they were.
                if (exception.ResumeAction != ResumeAction.ShutdownRequestedResume)
                {
                    Configuration.Patch( ConfigurationType.User,
                                         dict =>
                                         {
                                             Agent.DeploymentMode = Shared.DeploymentMode.Disabled;

                                             if ( !dict.TryGetValue( "client", out var clientVal ) ||
                                                  clientVal is not Dictionary<string, object> client )
                                             {
                                                 dict[ "client" ] = client = new Dictionary<string, object>();
                                             }

                                             client[ "isDeploying" ] = false;
                                             client.Remove( "deploymentToken" );
                                         }
                                       );
                }
            }
            catch
            {
            }

            switch (exception.ResumeAction)
            {
                // SkipPackage, ShutdownRequestedResume and Continue all return the same result and
                // differ only in what they log.
                case ResumeAction.SkipPackage:
                return HandleResult();

                case ResumeAction.ShutdownRequestedResume:
                LogManager.Write( LogLevel.Info, $"Package '{_package.Name}' ({_package.ID}) execution should be retried!");
                return HandleResult();

                case ResumeAction.Continue:
                LogManager.Write( LogLevel.Info, $"Package '{_package.Name}' ({_package.ID}) execution completed!");
                return HandleResult();

                // Any other resume action is logged as a failure, and "throw;" rethrows the
                // original exception with its stack trace.
                default:
                LogManager.Write( LogLevel.Info, $"Package '{_package.Name}' ({_package.ID}) execution failed!");
                throw;
            }
        }

        LogManager.Write( LogLevel.Info, $"Package '{_package.Name}' ({_package.ID}) execution completed!");

        return HandleResult();
    }
}
