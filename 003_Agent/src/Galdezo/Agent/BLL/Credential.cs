/*
 * Presents a stored credential as a REST entity. It reads the name and user-name fields from the
 * persisted record and decrypts the password through the enclosing zone's secret store on each
 * read. Local edits to the custom user name or password mark the record as locally changed, and
 * Credentials uses that mark to pick entries for export. Template credentials are resolved per
 * user by prompting through the caller's user host. The user name can hold variables that are
 * filled from the workspace user when the credential is converted to a shared one.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    public sealed class Credential : Entity<Guid>
    {
        public override Guid ID
        {
            get
            {
                return this._model.ID;
            }
        }

        public CredentialType Type
        {
            get
            {
                return (CredentialType)this._model.Type;
            }
        }

        /// <summary>
        /// Set to Local by the setters below and to Stored when Credentials reloads the set from
        /// the server.
        /// </summary>
        internal CredentialState StoredState
        {
            get
            {
                return (CredentialState)this._model.State;
            }
        }

        [RestProperty()]
        public string Name
        {
            get
            {
                return this._model.Name;
            }
        }

        [RestProperty()]
        public bool RequireUserName
        {
            get
            {
                return this._model.RequireUserName;
            }
        }

        [RestProperty()]
        public string UserName
        {
            get
            {
                return this._model.UserName;
            }
        }

        [RestProperty()]
        public string CustomUserName
        {
            get
            {
                return this._model.CustomUserName;
            }
            set
            {
                // Only an actual change marks the record Local, so reassigning the same value
                // doesn't flag it for export.
                if (!string.Equals(this._model.CustomUserName, value))
                {
                    this._model.State = (byte)CredentialState.Local;
                }
                this._model.CustomUserName = value;
            }
        }

        internal string Password
        {
            get
            {
                return this.Find<Zone>().SecretStore.Decrypt(this._model.Password);
            }
            // Unlike the user name, any assignment marks the record Local, even one with the same
            // password.
            set
            {
                this._model.State = (byte)CredentialState.Local;
                this._model.Password = this.Find<Zone>().SecretStore.Encrypt(value);
            }
        }

        protected override AuthorizationType Authorization
        {
            get
            {
                return AuthorizationType.Self;
            }
        }

        public override Entity Parent
        {
            get
            {
                return this._parent;
            }
        }

        internal Credential(Entity parent, DAL.Credential model)
        {
            this._parent = parent;
            this._model = model;
        }

        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (this.Type != CredentialType.TemplateCache && action.Equals(StringDecoder.DecodeString("", 57637)) || action.Equals(StringDecoder.DecodeString("", 60993)))
            {
                return false;
            }
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Authorization is checked against the caller, but the parent commit then runs with the
        /// system token.
        /// </summary>
        public override void Commit(EnvironmentContextToken context)
        {
            if (!this.Authorized(context, StringDecoder.DecodeString("", 61642)))
            {
                throw new RestAccessDeniedException();
            }
            this._parent.Commit(EnvironmentContextToken.System);
        }

        /// <summary>
        /// When a workspace user exists and UserName is not blank, UserName is parsed with
        /// variables bound to that user's name, domain, principal name, ID, display name and mail,
        /// plus the custom user name. Otherwise the raw value is returned unchanged.
        /// </summary>
        private string GetProcessedUserName(EnvironmentContextToken context)
        {
            Identity user = context.Workspace?.User;
            if (user != null)
            {
                if (!string.IsNullOrWhiteSpace(this.UserName))
                {
                    Galdezo.Agent.Shared.VariableSet variableSet = new Galdezo.Agent.Shared.VariableSet();
                    variableSet.Set(new Dictionary<string, string>
                    {
                        [StringDecoder.DecodeString("", 58279)] = user.Name,
                        [StringDecoder.DecodeString("", 62534)] = user.Domain,
                        [StringDecoder.DecodeString("", 61439)] = user.UserPrincipalName,
                        [StringDecoder.DecodeString("", 60285)] = user.ID,
                        [StringDecoder.DecodeString("", 61445)] = user.DisplayName,
                        [StringDecoder.DecodeString("", 60299)] = user.Mail,
                        [StringDecoder.DecodeString("", 60513)] = this._model.CustomUserName
                    });
                    return variableSet.Parse(this.UserName);
                }
            }
            return this.UserName;
        }

        /// <summary>
        /// Non-template credentials pass through unchanged. For templates the user is prompted: a
        /// missing user host, a null prompt result or a missing workspace each give null. The
        /// answer goes through FromShared, which stores it as a template-cache entry.
        /// </summary>
        internal Credential PromptForTemplate(EnvironmentContextToken context)
        {
            if (this.Type != CredentialType.Template)
            {
                return this;
            }
            Galdezo.Agent.Shared.Credential credential = context.UserHost?.PromptCredential(context.Process, this.ToSharedCredential(context));
            if (credential == null)
            {
                return null;
            }
            return context.Workspace?.Credentials.FromShared(credential);
        }

        /// <summary>
        /// The password is decrypted here, so the shared credential carries it in decrypted form.
        /// </summary>
        internal Galdezo.Agent.Shared.Credential ToSharedCredential(EnvironmentContextToken context)
        {
            return new Galdezo.Agent.Shared.Credential(this.ID, this.GetProcessedUserName(context), this.Password, this.Name)
            {
                RequireUserName = this.RequireUserName,
                CustomUserName = this.CustomUserName
            };
        }

        private readonly DAL.Credential _model;

        private readonly Entity _parent;
    }
}
