using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Galdezo.Agent.Shared;
using Microsoft.Win32;

namespace Galdezo.Agent.Module.Service.Actions;

public sealed class ServiceStartup : ActionHandler<ServiceStartup.Data>
{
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

		yield return new(ActionContext.Device, (@as) =>
		{
			var name = @as.Variables.Parse(@as, @as.Data.Name);

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				var controller = new ServiceController(name);

				using var key = Registry.LocalMachine.OpenSubKey($@"System\CurrentControlSet\Services\{controller.ServiceName}", true)!;

				key.SetValue(@"Start", (int)@as.Data.Value, RegistryValueKind.DWord);

			}

			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				var command = @as.Data.Value switch
				{
					ServiceStartupType.Disabled => @"disable",
					ServiceStartupType.Automatic => @"enable",
					ServiceStartupType.System or ServiceStartupType.Boot when @as.Action.Context == ActionContext.Device => @"enable",
					_ => throw new ArgumentException($@"Cannot associate service startup type '{@as.Data.Value}'")
				};

				var quotedName = @"'" + name?.Replace(@"'", @"'\''") + @"'";

				var arguments = (@as.Action.Context == ActionContext.User && @as.Environment.UserSession != null ? $@"asuser {@as.Environment.UserSession.UserID} /bin/launchctl" : $@"/bin/launchctl") + $@" system/{quotedName}";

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
						throw new AgentException($@"Could not associate startup type {@as.Data.Value} to service {name}");

				}
			}
		});
	}
}
