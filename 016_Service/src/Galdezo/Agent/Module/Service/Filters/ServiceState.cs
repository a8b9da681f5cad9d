/*
 * Filter that returns a service's state as the integer of a ServiceControllerStatus value, with 0
 * meaning unknown. On Windows the status comes from ServiceController, and any exception, such as
 * a missing service, yields 0. On macOS it runs launchctl print through /bin/sh and scans the
 * output for the first line whose key is state, mapping its value to Running or Stopped. Every
 * other platform returns 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Service.Filters;

public sealed class ServiceState : FilterHandler<ServiceState.Data>
{
	public sealed class Data : ContextData
	{
		public required string Name { get; init; }
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		/*
		 * Filter
		 */
		
		yield return new(context.Filter.Context, (filterContext) =>
		{
			var name = filterContext.Variables.Parse(filterContext, filterContext.Data.Name);

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				try
				{
					// ServiceControllerStatus members run from 1 (Stopped) upward, so 0 never
					// clashes with a real status.
					return (int)new ServiceController(name).Status;
				}
				catch (Exception)
				{
					return 0;
				}
			}

			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				var quotedName = @"'" + name?.Replace(@"'", @"'\''") + @"'";

				var arguments = (filterContext.Filter.Context == FilterContext.User && filterContext.Environment.UserSession != null ? $@"asuser {filterContext.Environment.UserSession.UserID} /bin/launchctl" : $@"/bin/launchctl") + $@" print system/{quotedName}";

				using var process = Process.Start(new ProcessStartInfo(@"/bin/sh")
				{
					UseShellExecute = false,
					ArgumentList =
					{
						@"-c",
						arguments
					},
					RedirectStandardError = true,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					CreateNoWindow = true
				})!;

				// Reads until the output ends, and the first line with a state key decides the
				// result.
				while (process.StandardOutput.ReadLine() is { } line)
				{
					// For example "state = running" splits into "state " and " running", which
					// trim to the key and value; lines without '=' or with another key are
					// skipped.
					var parts = line.Split('=');

					if (parts.Length <= 1 || !String.Equals("state", parts[0].Trim(), StringComparison.OrdinalIgnoreCase))
						continue;

					var state = parts[1].Trim();

					if (String.Equals("running", state, StringComparison.OrdinalIgnoreCase))
						return (int)ServiceControllerStatus.Running;

					if (String.Equals("not running", state, StringComparison.OrdinalIgnoreCase) || String.Equals("waiting", state, StringComparison.OrdinalIgnoreCase) || String.Equals("spawn scheduled", state, StringComparison.OrdinalIgnoreCase))
						return (int)ServiceControllerStatus.Stopped;

					// An unrecognised state value gives 0 at once instead of looking at later
					// lines.
					return 0;
				}

				// Reached only when no state line appeared; the output has already been read to
				// its end, and the method then falls through to return 0.
				process.WaitForExit();
			}

			return 0;
		});
	}
}
