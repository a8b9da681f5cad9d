/*
 * Wraps a stored workspace credential record and exposes it through REST properties. The
 * constructor reads the username template to decide whether a username is required. Username
 * expands that template for the current user through a VariableSet. InternalCommit checks
 * authorization, optionally verifies the password against the user's identity source, encrypts a
 * plaintext password and then persists the record. Delete removes the record by workspace and
 * credential ID.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL
{
    public class WorkspaceCredential : Entity<Guid, DAL.WorkspaceCredential>
    {
        /// <summary>
        /// Set only in the constructor and read by RequireUsername.
        /// </summary>
        private CredentialTemplateFields fields;

        [RestProperty]
        public bool IsConfigured => (!RequireUsername || data.Username != null) && data.Password != null;

        [RestProperty(Searchable = true)]
        public string Name => data.Name;

        [RestProperty]
        public bool RequireUsername =>
            fields.HasFlag(CredentialTemplateFields.Username);

        [RestProperty(Searchable = true)]
        public string CustomUsername
        {
            get => data.Username;
            set => data.Username = value;
        }

        [RestProperty(Searchable = true)]
        public string Username
        {
            // With a current user, this is the expanded template. Without one, it is the raw
            // stored username.
            get => EnvironmentContext.Current?.User is User user ? GetUserName(user) : data.Username;
        }

        [RestProperty]
        public string Password { set => data.Password = value; }

        public override IEntity Parent => Entities.Get<Workspace>(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Default);
        internal Guid WorkspaceID => data.Parent;

        internal WorkspaceCredential(DAL.WorkspaceCredential data) : base(data)
        {
            // The match is case-insensitive through ToLower. For example, "CORP\%Actual_Username%"
            // yields Username|Password, and any template without the placeholder yields Password
            // only. TemplateUsername must not be null.
            fields = data.TemplateUsername.ToLower().Contains("%actual_username%") ? CredentialTemplateFields.Username | CredentialTemplateFields.Password : CredentialTemplateFields.Password;
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Download is refused when no password is stored.
            if (action.Equals("Download") && data.Password == null)
                return false;

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Encrypted values are decrypted keyed by the workspace ID in data.Parent, the same key
        /// Encrypt uses in InternalCommit. Plaintext is returned unchanged.
        /// </summary>
        public string GetPassword() => Encryption.IsEncrypted(data.Password) ? Encryption.Decrypt(data.Parent, data.Password) : data.Password;
        public string GetUserName(User user)
        {
            VariableSet set = new VariableSet();

            set.Set("user_name", user.Name);
            set.Set("user_id", user.ID);
            set.Set("user_mail", user.Mail);
            set.Set("user_displayname", user.DisplayName);
            set.Set("user_domain", user.ID.Substring(0, user.ID.IndexOf('\\')));
            set.Set("user_credential_username", data.Username);

            return set.Parse(data.TemplateUsername);
        }

        public bool Verify(EnvironmentContext context)
        {
            try
            {
                // This returns true only when the user's parent is an IdentitySource and HTTP
                // authentication with the stored password returns a non-null result. Any other
                // parent, or any exception, gives false.
                return (context.User.Parent as IdentitySource)?.Authenticate(AuthenticationMethod.HTTP, context.User.Name, GetPassword()) != null;
            }
            catch { return false; }
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            if (!Authorized(context, state == DataObjectState.New ? "Create" : "Update"))
                throw new RestAccessDeniedException();

            // The template is looked up by this credential's ID, and verification runs only for
            // IdentitySource templates. A password that is already encrypted is left as it is, so
            // repeated commits do not encrypt it twice.
            if (context.Zone.Credentials.Get(context.Elevated, ID, CacheBehavior.Default, CacheAccess.Default) is CredentialTemplate template && template.Verify == CredentialVerify.IdentitySource && !Verify(context))
                throw new RestBadRequestException("credential_authentication_fail");
            else if (!Encryption.IsEncrypted(data.Password))
                data.Password = Encryption.Encrypt(data.Parent, data.Password);

            // New records are rejected here, after authorization and encryption. Only updates
            // reach DAL.WorkspaceCredentials.Set.
            if (state == DataObjectState.New)
                throw new InvalidOperationException();

            DAL.WorkspaceCredentials.Set(data);
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, "Delete"))
                throw new RestAccessDeniedException();

            // Removal is keyed by the workspace ID and this credential's ID.
            DAL.WorkspaceCredentials.Remove(data.Parent, ID);
        }
    }
}
