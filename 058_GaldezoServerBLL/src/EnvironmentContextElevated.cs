/*
 * Wraps an existing environment context and passes through its user, device, workspace, session,
 * request, data and the other plain properties, while replacing the security-related parts: there
 * is no authenticator, the token is the system token, and the authorization check grants every
 * requested action. Entity lookups try the base class first and fall back to the wrapped context.
 * Instances can only be created inside the assembly, from a context given to the internal
 * constructor.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;

namespace Galdezo.Server.BLL
{
    public class EnvironmentContextElevated : EnvironmentContext
    {
        /// <summary>
        /// The wrapped context; every pass-through property reads from it on each access rather
        /// than keeping its own copy of the value.
        /// </summary>
        private readonly EnvironmentContext _context;

        public override IdentitySourceAuthenticator Authenticator
        {
            get { return null; }
        }

        public override ICollection<Context> Contexts
        {
            get { return _context.Contexts; }
        }

        public override User User
        {
            get { return _context.User; }
        }

        public override Device Device
        {
            get { return _context.Device; }
        }

        public override Workspace Workspace
        {
            get { return _context.Workspace; }
        }

        public override AccessToken Token
        {
            // The wrapped context's token is never consulted; callers always get Tokens.System.
            get { return Tokens.System; }
        }

        public override Server Server
        {
            get { return _context.Server; }
        }

        public override Zone Zone
        {
            get { return _context.Zone; }
        }

        public override EnvironmentSession LocalSession
        {
            get { return _context.LocalSession; }
        }

        public override EnvironmentRequest Request
        {
            get { return _context.Request; }
        }

        public override ICollection<string> Identities
        {
            get { return _context.Identities; }
        }

        public override Context PrimaryContext
        {
            get { return _context.PrimaryContext; }
        }

        public override IDictionary<string, object> Data
        {
            get { return _context.Data; }
        }

        public override Session Session
        {
            get { return _context.Session; }
        }

        public override VariableSet VariableSet
        {
            get { return _context.VariableSet; }
        }

        public override EnvironmentContextElevated Elevated
        {
            // Returns itself, so asking an elevated context for its elevated form does not wrap it
            // a second time.
            get { return this; }
        }

        public override string ContentToken
        {
            get { return _context.ContentToken; }
        }

        internal EnvironmentContextElevated(EnvironmentContext context)
        {
            _context = context;
        }

        internal override T GetEntity<T>(Guid id, CacheBehavior behavior)
        {
            // Only a null result from the base lookup falls through to the wrapped context, which
            // is asked with the same id and cache behavior.
            var result = base.GetEntity<T>(id, behavior);

            if (result == null)
                result = _context.GetEntity<T>(id, behavior);

            return result;
        }

        public override bool[] Authorized(IEntity parent, Type type, EffectiveDepth depth, string[] actions)
        {
            // There is one entry per action and every entry is set to true, whatever the parent,
            // type and depth. An empty actions array gives an empty result, and a null array
            // throws.
            var result = new bool[actions.Length];

            for (var i = 0; i < result.Length; i++)
                result[i] = true;

            return result;
        }
    }
}
