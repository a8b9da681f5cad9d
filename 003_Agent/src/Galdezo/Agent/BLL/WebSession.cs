/*
 * Holds one web session: its stable ID, its access token, an assignable environment context and a
 * gate that tracks connection state. The token and the context object built from it are always
 * replaced together, so the token string in the context matches the Token property.
 */
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL;

public sealed class WebSession
    {
        #region Fields

        private WebSessionContext context;
        private AccessToken token;
        private EnvironmentContextToken environment;

        #endregion

        #region Properties

        public Guid ID => context.ID;

        public AccessToken Token
        {
            get => token;
            private set => token = value;
        }

        public EnvironmentContextToken Context
        {
            get => environment;
            set => environment = value;
        }

        /// <summary>
        /// With no token, or only the default workspace token, the session counts as offline.
        /// </summary>
        public bool Offline => Token is null || Token is DefaultWorkspaceToken;

        internal TriggerGate StateHolder => stateGate;
        /// <summary>
        /// Every new session starts in the disconnected state.
        /// </summary>
        private readonly TriggerGate stateGate = new(ConnectionState.Disconnected);

        #endregion

        #region Constructors

        internal WebSession(Guid session, AccessToken token)
        {
            context = new(session, token?.ToString());
            Token = token;
        }

        #endregion

        #region Methods

        internal void ReplaceToken(AccessToken token)
        {
            // Keeps the existing session ID and rebuilds the context around the new token's string
            // form, which is null when the token is null.
            context = new(context.ID, token?.ToString());
            Token = token;
        }

        public WebSessionContext AsContext() => context;

        #endregion
    }
