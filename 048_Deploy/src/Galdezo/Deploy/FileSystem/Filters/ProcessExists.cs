/*
 * Reports, as the string "True" or "False", whether a process with the given name is running,
 * counting only the deploy user's session when a user is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using Galdezo.Vfs;

namespace Galdezo.Deploy.FileSystem.Filters
{
	public class ProcessExists : FilterHandler<ProcessExists.Data>
	{
		public class Data
		{
			public string name;
		}

		public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
		{
			var name = variables.Parse(data.name);

			// ProcessName has no extension, so "C:\apps\tool.exe" becomes "tool"; other names only
			// lose their directory.
			if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				name = Path.GetFileNameWithoutExtension(name);
			}
			else
			{
				name = Path.GetFileName(name);
			}

			foreach (var process in System.Diagnostics.Process.GetProcesses())
			{
				// With no user set, processes in every session are checked.
				if (context.User != null && process.SessionId != context.User.SessionID)
				{
					continue;
				}
				if (string.Equals(name, process.ProcessName, StringComparison.OrdinalIgnoreCase))
				{
					return true.ToString();
				}
			}
			return false.ToString();
		}
	}
}
