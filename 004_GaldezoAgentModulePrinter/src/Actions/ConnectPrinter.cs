/*
 * Installs a printer connection and, if requested, makes it the default printer. The first handler
 * resolves each text field of Data through Variables.Parse, builds a PrinterDescriptor, stores it
 * in State and installs it with the credential linked on the action, if any. On macOS both
 * handlers run in the Device context, and a second handler sets the default afterwards using the
 * descriptor left in State. On other platforms the first handler sets the default itself. Like the
 * other printer actions, it uses the per-device "PrintersChange" concurrency scope.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Printer.Actions;

public sealed class ConnectPrinter: ActionHandler<ConnectPrinter.Data, ConnectPrinter.State>
{
    public sealed class Data: ContextData
    {
        public string Printer { get; init; }

        public string Name { get; init; }

        public string Description { get; init; }

        public string Location { get; init; }

        public bool Default { get; init; }
    }

    public sealed class State: ContextState
    {
        public Printers.PrinterDescriptor Printer { get; set; }
    }

    /// <summary>The action attribute that links the credential to connect with.</summary>
    private const string CredentialAttributeKey = "Credential";

    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;
    public override string ConcurrencyScope => "PrintersChange";

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        // On macOS the Device context is forced; elsewhere the action's own configured context is
        // used.
        yield return new ActionContextHandler(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ActionContext.Device : context.Action.Context, actionContext =>
        {
            Credential credential = null;

            // Credential stays null when the attribute is absent or has no link, so InstallPrinter
            // is then called with null.
            if (actionContext.Action.Attributes.TryGetValue(CredentialAttributeKey, out Shared.Attribute attribute))
            {
                if (attribute.Link != null)
                    credential = Shared.Agent.Instance.GetCredential(actionContext.Environment, attribute.Link.ID);
            }

            // Kept in State rather than a local so the second macOS handler can read the same
            // descriptor.
            actionContext.State.Printer = new ()
            {
                Address = actionContext.Variables.Parse(actionContext.Environment, actionContext.Data.Printer),
                Name = actionContext.Variables.Parse(actionContext.Environment, actionContext.Data.Name),
                Description = actionContext.Variables.Parse(actionContext.Environment, actionContext.Data.Description),
                Location = actionContext.Variables.Parse(actionContext.Environment, actionContext.Data.Location)
            };

            Printers.InstallPrinter(actionContext.State.Printer, credential);

            // Skipped on macOS because the later Device handler sets the default there, which
            // keeps it from being set twice.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && actionContext.Data.Default)
                Printers.SetDefaultPrinter(actionContext.State.Printer);
        });

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return new ActionContextHandler(ActionContext.Device, actionContext =>
            {
                if (actionContext.Data.Default)
                    Printers.SetDefaultPrinter(actionContext.State.Printer);
            });
        }
    }
}
