/*
 * Makes an already installed printer the default. The Printer text is resolved through
 * Variables.Parse and looked up with FindPrinter. A printer that is not found only produces a
 * warning and does not throw. The handler runs in the Device context on macOS and in the action's
 * context elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

namespace Galdezo.Agent.Module.Printer.Actions;

public sealed class DefaultPrinter: ActionHandler<DefaultPrinter.Data>
{
    public sealed class Data: ContextData
    {
        public string Printer { get; init; }
    }

    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;
    public override string ConcurrencyScope => "PrintersChange";

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ActionContext.Device : context.Action.Context, actionContext =>
        {
            Printers.PrinterDescriptor printer = Printers.FindPrinter(actionContext.Variables.Parse(actionContext.Environment, actionContext.Data.Printer));
            
            // The warning shows the raw Data.Printer text, not the resolved name, so an unresolved
            // variable still appears as written.
            if(printer == null)
                LogManager.Write(LogLevel.Warning, $"Default printer for '{actionContext.Data.Printer}' is not installed on the machine");
            else
                Printers.SetDefaultPrinter(printer);
        });
    }
}
