/*
 * Holds one connection to the Galdezo server API. The constructor builds a ServiceRoot from a URI
 * and credential and keeps the URI. System is read from that root the first time it is needed and
 * then cached. The static Current slot holds the context that the rest of the module shares.
 */
using Galdezo.API.Server.V3;
using System;
using System.Net;

namespace Galdezo.Server.PowerShell
{
    public class GaldezoContext
    {
        #region Fields

        private readonly ServiceRoot root;
        private API.Server.V3.System system;
        private readonly ServiceRoot serviceRoot;

        #endregion Fields

        #region Properties

        internal ServiceRoot Root { get => serviceRoot; }
        internal API.Server.V3.System System
        {
            get
            {
                // The field is checked once before locking and again inside the lock. Concurrent
                // first callers therefore assign root.System only once, and later reads skip the
                // lock.
                if (system == null)
                    lock (root)
                        if (system == null)
                            system = root.System;
                return system;
            }
        }
        public Uri URI { get => uri; }

        #endregion Properties

        #region Constructors

        public GaldezoContext(Uri uri, NetworkCredential credential)
        {
            root = new ServiceRoot(uri, credential);
            // serviceRoot and root hold the same instance: Root exposes it, and System locks on
            // it.
            serviceRoot = root;
            this.uri = uri;
        }

        #endregion Constructors

        private readonly Uri uri;

        #region Static

        private static GaldezoContext current;

        /// <summary>
        /// Stays null until internal code assigns it. Each assignment replaces the context for
        /// every reader.
        /// </summary>
        internal static GaldezoContext Current { get => current; set => current = value; }

        #endregion Static
    }
}
