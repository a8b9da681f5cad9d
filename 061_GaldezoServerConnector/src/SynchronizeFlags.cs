using System;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The kinds of changes <see cref="ConnectorPull.Updates"/> reports.
    /// </summary>
    [Flags]
    public enum SynchronizeFlags
    {
        None = 0,

        /// <summary>
        /// Resources whose version changed.
        /// </summary>
        Updated = 1,

        /// <summary>
        /// Resources whose version did not change.
        /// </summary>
        Unchanged = 2,

        /// <summary>
        /// Packages whose resource no longer exists.
        /// </summary>
        Removed = 4,

        /// <summary>
        /// Resources that have no package yet.
        /// </summary>
        New = 8,

        /// <summary>
        /// Orders the results so that a resource comes after the resources it depends on.
        /// </summary>
        OrderedByDependencies = 16
    }
}
