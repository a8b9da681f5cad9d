/*
 * Filter that reports whether a named service exists. On Windows a successful lookup of the
 * service name means true and any exception means false. On macOS it runs launchctl print on the
 * system-domain label through /bin/sh and treats exit code zero as present. Every other platform
 * returns false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Service.Filters;

public sealed class ServiceExists : FilterHandler<ServiceExists.Data>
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
					// Reading ServiceName throws when no service matches, so reaching the
					// comparison means the service was found.
					return new ServiceController(name).ServiceName != null;
				}
				catch (Exception)
				{
					return false;
				}
			}
			
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				var quotedName = @"'" + name?.Replace(@"'", @"'\''") + @"'";

				// Quoting and user-context handling match the startup action, with the print verb
				// added.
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

				// ExitCode can only be read after the process has ended.
				process.WaitForExit();

				return process.ExitCode == 0;
			}

			return false;
		});
	}
}
