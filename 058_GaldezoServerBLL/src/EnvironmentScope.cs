using System;
using System.Threading;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// class for implementing proper scoping on environment contexts.
    /// </summary>
    /// <remarks>
    /// This mechanism is heavily inspired by TransactionScope of .Net Framework, and designed to match that behavior.
    /// Given multiple levels of scopes, unwinding must not break a level of protection. Therefor only a scope currently
    /// at the top of the stack can reset the root.
    /// </remarks>
    public class EnvironmentScope : IDisposable
    {
        private static readonly AsyncLocal<EnvironmentScope> root = new AsyncLocal<EnvironmentScope>();
        internal static EnvironmentContext Environment { get { return root.Value?.environment; } }

        private readonly EnvironmentContext environment;

        /// <summary>
        /// The node in the scope stack preceding this entry.
        /// </summary>
        private EnvironmentScope previous;

        public EnvironmentScope(EnvironmentContext context)
        {
            environment = context;
            previous = root.Value;
            root.Value = this;
        }

        public static void Reset()
        {
            root.Value = null;
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && root.Value==this)
            {
                root.Value = previous;
                previous = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
