/*
 * Sets how a named operating-system service starts. On Windows it writes the chosen startup type
 * into the service's registry Start value. On macOS it maps the type to a launchctl enable or
 * disable verb and runs two /bin/sh processes one after the other, and either one exiting non-zero
 * throws an AgentException. The service name goes through the context's variables before either
 * platform uses it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Galdezo.Agent.Shared;
using Microsoft.Win32;

namespace Galdezo.Agent.Module.Service.Actions;

public sealed class ServiceStartup : ActionHandler<ServiceStartup.Data>
{
	/// <summary>
	/// The numbers are cast and written straight into the Windows Start DWORD, so each member
	/// carries the registry code for that startup mode; None (-1) is the default when no type is
	/// supplied.
	/// </summary>
	public enum ServiceStartupType
	{
		Boot = 0x00000000,
		System = 0x00000001,
		Automatic = 0x00000002,
		Disabled = 0x00000004,
		Manual = 0x00000003,
		None = -1
	}

	public sealed class Data : ContextData
	{
		public required string Name { get; init; }

		public ServiceStartupType Value { get; init; } = ServiceStartupType.None;
	}

	public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
	{
		/*
		 * Action
		 */

		yield return new(ActionContext.Device, (actionContext) =>
		{
			var name = actionContext.Variables.Parse(actionContext, actionContext.Data.Name);

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				var controller = new ServiceController(name);

				// Reading ServiceName turns a display name into the key name under Services and
				// throws if no such service exists; the key is opened writable, and the
				// null-forgiving operator assumes it is present.
				using var key = Registry.LocalMachine.OpenSubKey($@"System\CurrentControlSet\Services\{controller.ServiceName}", true)!;

				key.SetValue(@"Start", (int)actionContext.Data.Value, RegistryValueKind.DWord);

			}

			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				// Disabled and Automatic map in any context, System and Boot map to enable only
				// for device-context actions, and Manual, None or any other value throws.
				var command = actionContext.Data.Value switch
				{
					ServiceStartupType.Disabled => @"disable",
					ServiceStartupType.Automatic => @"enable",
					ServiceStartupType.System or ServiceStartupType.Boot when actionContext.Action.Context == ActionContext.Device => @"enable",
					_ => throw new ArgumentException($@"Cannot associate service startup type '{actionContext.Data.Value}'")
				};

				// Wraps the name in single quotes and turns each embedded quote into '\'' so the
				// shell reads it as one literal word; for example o'k becomes 'o'\''k', and a null
				// name becomes ''.
				var quotedName = @"'" + name?.Replace(@"'", @"'\''") + @"'";

				// A user-context action with a user session runs launchctl through asuser with
				// that session's user ID; every other case runs launchctl directly, and the target
				// is always in the system domain.
				var arguments = (actionContext.Action.Context == ActionContext.User && actionContext.Environment.UserSession != null ? $@"asuser {actionContext.Environment.UserSession.UserID} /bin/launchctl" : $@"/bin/launchctl") + $@" system/{quotedName}";

				{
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

					// Waiting for the process to end is needed before ExitCode can be read.
					process.WaitForExit();

					if (process.ExitCode != 0)
						throw new AgentException($@"Could not unload service {name}");
				}

				{
					using var process = Process.Start(new ProcessStartInfo(@"/bin/sh")
					{
						UseShellExecute = false,
						ArgumentList =
						{
							command,
							arguments
						},
						RedirectStandardError = true,
						RedirectStandardInput = true,
						RedirectStandardOutput = true,
						CreateNoWindow = true
					})!;

					process.WaitForExit();

					if (process.ExitCode != 0)
						throw new AgentException($@"Could not associate startup type {actionContext.Data.Value} to service {name}");

				}
			}
		});
	}
}
