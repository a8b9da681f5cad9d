using System;
using System.Threading;

namespace Galdezo.Agent.BLL
{
	/// <summary>
	/// Makes the given <see cref="EnvironmentContextToken"/> the current context of the executing
	/// asynchronous flow while the scope is alive, and restores the previous one when disposed.
	/// </summary>
	public sealed class EnvironmentScope : IDisposable
	{
		private readonly EnvironmentContextToken context;
		private          EnvironmentScope       previous;

		private static readonly AsyncLocal<EnvironmentScope> current = new AsyncLocal<EnvironmentScope>();

		internal static EnvironmentContextToken CurrentContext => current.Value?.context;
		internal        EnvironmentContextToken Context        => context;

		public EnvironmentScope(EnvironmentContextToken context)
		{
			this.context = context;
			previous = current.Value;
			current.Value = this;
		}

		public static void Reset()
		{
			current.Value = null;
		}

		public void Dispose(bool disposing)
		{
			if (disposing && current.Value == this)
			{
				current.Value = previous;
				previous      = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
