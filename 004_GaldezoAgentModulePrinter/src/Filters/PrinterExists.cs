/*
 * A filter that reports whether the printer named in Data, after Variables.Parse, is installed. It
 * returns the bool's ToString, either "True" or "False". On macOS it is evaluated in the Device
 * context.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Galdezo.Agent.Module.Printer.Actions;
using Galdezo.Agent.Shared;
using Environment = System.Environment;

namespace Galdezo.Agent.Module.Printer.Filters;

public sealed class PrinterExists: FilterHandler<PrinterExists.Data>
{
    public sealed class Data: ContextData
    {
        public string Printer { get; init; }
    }
    
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler
            (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? FilterContext.Device : context.Filter.Context,
             filterContext => (Printers.FindPrinter(filterContext.Variables.Parse(filterContext.Environment, filterContext.Data.Printer)) != null).ToString());
    }
}
