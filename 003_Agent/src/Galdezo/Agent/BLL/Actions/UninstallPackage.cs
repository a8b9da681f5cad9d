/*
 * Uninstalls one package, identified by its Guid, as a device-scoped action. The package is looked
 * up in the current zone's package set, and a per-package execution slot is claimed. The uninstall
 * task is created while the slot is held, and the slot is released afterwards. If the slot is
 * already taken, the request fails instead of waiting.
 */
using Galdezo.Agent.Shared;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.BLL.Actions
{
    public sealed class UninstallPackage : ActionHandler<UninstallPackage.Data>
    {
        public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.Always;

        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.Device, ApplyUninstall);
        }

        private static void ApplyUninstall(ActionExecuteContext context)
        {
            // A null zone and an unknown Guid both produce null here, which raises an
            // AgentException.
            var package = EnvironmentContextToken.Get(context).Zone?.PackageSet.Get(context.Data.Value);

            if (package == null)
                throw new AgentException($"Package {context.Data.Value} is not present on this device, cannot uninstall.");

            if (EnvironmentContextToken.TryEnterExecute(context, context.Data.Value))
            {
                try
                {
                    package.CreateUninstallTask(context, context.Stage, true);
                }
                finally
                {
                    // This sits in finally, so an exception from task creation still frees the
                    // slot for later actions.
                    EnvironmentContextToken.ExitExecute(context, context.Data.Value);
                }
            }
            else
            {
                throw new AgentException($"Cannot uninstall package {context.Data.Value} because another action is already running on the same package.");
            }
        }

        public sealed class Data : ContextData
        {
            public Guid Value { get; init; }
        }
    }
}
