/*
 * Implements an LDAP-backed identity source whose settings live in the nested Config, loaded from
 * data.Settings in Initialize and written back by Flush. The REST-exposed properties only read and
 * write fields of that Config. Every directory call is wrapped in Execute, which walks the
 * LdapSessionCollection in order and moves to the next session only on Retry or Unavailable
 * errors. Results are turned into this namespace's User and Group wrappers by Convert, and those
 * wrappers call back into the internal query methods here. Optional OAuth2 federation runs in two
 * steps: Authorize builds the sign-in redirect, then VerifyAuthorizationCode redeems the code,
 * reads a claim and authenticates that value as a Federated login.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Jwt;
using Galdezo.Ldap;
using Galdezo.Logger;
using Galdezo.OAuth2;
using Galdezo.Rest;
using Galdezo.Server.BLL;

namespace Galdezo.Server.IdentitySource.Ldap
{
    public class Provider : Galdezo.Server.BLL.IdentitySource
    {
        /// <summary>
        /// Every public field is serialized (OptOut) and round-tripped through data.Settings.
        /// password may hold whatever a REST client set until Flush encrypts it.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class Config
        {
            public UserPhoto photo;
            public WriteMode write;
            public bool secure;
            public string username;
            public string password;
            public OAuth2Config federation;
            public IDProperty format = IDProperty.ID;
            public LdapSchemaType schema = LdapSchemaType.ActiveDirectory;
            /// <summary>
            /// Login and HTTP are the methods allowed when settings do not list any.
            /// </summary>
            public AuthenticationMethod[] methods = new AuthenticationMethod[] { AuthenticationMethod.Login, AuthenticationMethod.HTTP};
            /// <summary>
            /// Defaults are empty arrays rather than null, matching the Nullable = false REST
            /// setters for Servers and Contexts.
            /// </summary>
            public Server[] servers = new Server[0];
            public Context[] contexts = new Context[0];
            public Config() { }
        }

        /// <summary>
        /// Built once in Initialize and iterated by Execute. The lambdas below also name their
        /// parameter client; there it means the single session being tried, not this collection.
        /// </summary>
        private LdapSessionCollection client;
        /// <summary>
        /// Stays null unless settings contain a federation block when Initialize runs. Authorize
        /// and VerifyAuthorizationCode require it to be set.
        /// </summary>
        private OAuth2Client federation;
        private Config config = new Config();

        [RestProperty(Required = true)]
        public string Username
        {
            get
            {
                return config.username;
            }
            set
            {
                config.username = value;
            }
        }

        /// <summary>
        /// Write-only. The value is stored as given and only encrypted on the next Flush.
        /// </summary>
        [RestProperty(Required = true)]
        public string Password
        {
            set
            {
                config.password = value;
            }
        }

        /// <summary>
        /// Read by each User wrapper when it is constructed, so changing it affects only wrappers
        /// created afterwards.
        /// </summary>
        [RestProperty]
        public IDProperty IDFormat
        {
            set
            {
                config.format = value;
            }
            get
            {
                return config.format;
            }
        }

        [RestProperty]
        public UserPhoto Photos
        {
            set
            {
                config.photo = value;
            }
            get
            {
                return config.photo;
            }
        }

        [RestProperty]
        public WriteMode WriteMode
        {
            set
            {
                config.write = value;
            }
            get
            {
                return config.write;
            }
        }

        [RestProperty]
        public LdapSchemaType Schema
        {
            set
            {
                config.schema = value;
            }
            get
            {
                return config.schema;
            }
        }

        [RestProperty]
        public OAuth2Config Federation
        {
            set
            {
                config.federation = value;
            }
            get
            {
                return config.federation;
            }
        }

        [RestProperty(Nullable = false)]
        public Server[] Servers
        {
            set
            {
                config.servers = value;
            }
            get
            {
                return config.servers;
            }
        }

        [RestProperty(Nullable = false)]
        public Context[] Contexts
        {
            set
            {
                config.contexts = value;
            }
            get
            {
                return config.contexts;
            }
        }

        [RestProperty(Nullable = false)]
        public override AuthenticationMethod[] Methods
        {
            set
            {
                config.methods = value;
            }
            get
            {
                return config.methods;
            }
        }

        /// <summary>
        /// Creates a new, unsaved record tagged with type "ldap".
        /// </summary>
        public Provider() : base(new Galdezo.Server.DAL.IdentitySource() { Type = "ldap" })
        {
        }

        public Provider(Galdezo.Server.DAL.IdentitySource data) : base(data)
        {
        }

        /// <summary>
        /// Config must be loaded before the session collection is built, because the collection
        /// takes the config and a credential derived from it. Empty settings fall back to all
        /// defaults.
        /// </summary>
        protected override void Initialize()
        {
            if (string.IsNullOrEmpty(data.Settings))
                config = new Config();
            else
                config = JsonSerializer.FromString<Config>(data.Settings, Galdezo.Server.BLL.System.Contract);
            // The stored password is decrypted with data.Parent, the same argument Flush uses when
            // encrypting it.
            client = new LdapSessionCollection(
                config,
                new System.Net.NetworkCredential(config.username, Encryption.Decrypt(data.Parent, config.password)));
            base.Initialize();

            if (config.federation != null)
                federation = new OAuth2Client(config.federation.ClientID, config.federation.ClientSecret, config.federation.TokenURI, config.federation.AuthorizationURI, config.federation.UseAuthorizationHeader);
        }

        /// <summary>
        /// The IsEncrypted check lets Flush run repeatedly without encrypting an already-encrypted
        /// password a second time. Settings are rewritten before base.Flush runs.
        /// </summary>
        protected override void Flush()
        {
            if (!Encryption.IsEncrypted(config.password))
                config.password = Encryption.Encrypt(data.Parent, config.password, null, true);
            data.Settings = JsonSerializer.ToString<Config>(config, Galdezo.Server.BLL.System.Contract);
            base.Flush();
        }

        /// <summary>
        /// Returns null both for null input and for any directory object that is neither a user nor
        /// a group, so list results may contain null entries.
        /// </summary>
        private Identity Convert(DirectoryObject entity)
        {
            if (entity == null)
                return null;
            if (entity is Galdezo.Ldap.User)
                return new User(this, (Galdezo.Ldap.User)(entity));
            if (entity is Galdezo.Ldap.Group)
                return new Group(this, (Galdezo.Ldap.Group)entity);
            return null;
        }

        /// <summary>
        /// Failover loop. The preset 500 error is what gets thrown when the collection yields no
        /// sessions at all. The first session that succeeds returns at once. Retry and Unavailable
        /// errors are remembered and the next session is tried. Any other LDAP error is logged and
        /// rethrown immediately, and exceptions of other types propagate unlogged. Example: with
        /// sessions A and B, if A throws Unavailable and B succeeds, the caller gets B's result; if
        /// both throw Unavailable, B's exception is thrown.
        /// </summary>
        private T Execute<T>(Func<LdapSession, T> action)
        {
            Exception exception = new RestException(System.Net.HttpStatusCode.InternalServerError, "ldap", "no servers configured");
            foreach (LdapSession server in client)
            {
                try
                {
                    return action(server);
                }
                catch (Galdezo.Ldap.LdapException ex)
                {
                    exception = ex;
                    switch (ex.Code)
                    {
                        case LdapErrorCode.Retry:
                        case LdapErrorCode.Unavailable:
                            continue;
                        default:
                            LogManager.Write(LogLevel.Error, ex.ToString());
                            // A bare throw keeps the original stack trace of the LDAP error.
                            throw;
                    }
                }
            }
            throw exception;
        }

        /// <summary>
        /// Each directory object is converted in turn; objects that are neither users nor groups
        /// become null items.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<Identity> List(IdentityType flags, CacheBehavior behavior)
        {
            return Execute((Func<LdapSession, List<Identity>>)delegate (LdapSession client)
            {
                List<Identity> list = new List<Identity>();
                foreach (DirectoryObject item in client.ListDirectoryObjects(flags))
                {
                    list.Add(Convert(item));
                }
                return list;
            });
        }

        protected override Identity Get(EntityType type, string id)
        {
            return Execute((Func<LdapSession, Identity>)((LdapSession client) => Convert(client.GetDirectoryObject(id, type))));
        }

        /// <summary>
        /// Returns the converted result of the session's GetManager for the given key. User.Manager
        /// passes its ObjectKey here, so the argument is a name or an ID depending on IDFormat.
        /// </summary>
        internal Identity FindIdentity(string upn)
        {
            return Execute((Func<LdapSession, Identity>)((LdapSession client) => Convert(client.GetManager(upn))));
        }

        /// <summary>
        /// Direct memberships only, with each group converted into this namespace's Group wrapper.
        /// </summary>
        internal IEnumerable<Group> GetGroups(DirectoryObjectType type, string id)
        {
            return Execute((Func<LdapSession, List<Group>>)delegate (LdapSession client)
            {
                List<Group> list = new List<Group>();
                foreach (Galdezo.Ldap.Group item in client.GetDirectMemberships(type, id))
                {
                    list.Add(Convert(item) as Group);
                }
                return list;
            });
        }

        /// <summary>
        /// Transitive memberships, reduced to the ID string of each converted group.
        /// </summary>
        internal IEnumerable<string> GetMembershipIds(DirectoryObjectType type, string id)
        {
            return Execute((Func<LdapSession, List<string>>)delegate (LdapSession client)
            {
                List<string> list = new List<string>();
                foreach (Galdezo.Ldap.Group item in client.GetTransitiveMemberships(type, id))
                {
                    list.Add(Convert(item).ID);
                }
                return list;
            });
        }

        /// <summary>
        /// Delegates to the session's GetGroupMembers with the filter and the startsWith flag,
        /// converting each result.
        /// </summary>
        internal IEnumerable<Identity> SearchIdentities(string filter, bool startsWith)
        {
            return Execute((Func<LdapSession, List<Identity>>)delegate (LdapSession client)
            {
                List<Identity> list = new List<Identity>();
                foreach (DirectoryObject item in client.GetGroupMembers(filter, startsWith))
                {
                    list.Add(Convert(item));
                }
                return list;
            });
        }

        /// <summary>
        /// Disabled returns null without contacting the directory. Any failure, including running
        /// out of servers, is swallowed and also yields null, so a photo lookup never throws.
        /// </summary>
        internal byte[] FetchPhotoBytes(string upn)
        {
            if (config.photo == UserPhoto.Disabled)
                return null;
            try
            {
                return Execute((Func<LdapSession, byte[]>)delegate (LdapSession client)
                {
                    return client.GetPhoto(upn);
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Requires WriteMode Enabled; Passwords mode is not enough and raises a 500 error. The
        /// call is forwarded to the session's ModifyGroupMembership with all three arguments.
        /// </summary>
        internal bool CreateAccount(string id, string password, bool actAsUser)
        {
            if (config.write != WriteMode.Enabled)
                throw new RestException(System.Net.HttpStatusCode.InternalServerError, "ldap", "no write permissions configured");
            return Execute((Func<LdapSession, bool>)((LdapSession client) => client.ModifyGroupMembership(id, password, actAsUser)));
        }

        /// <summary>
        /// Disabled returns false without a directory call; Passwords and Enabled both go on to the
        /// session. current may be null, as it is from User.Password.
        /// </summary>
        internal bool SetPassword(string id, string password, string current)
        {
            if (config.write == WriteMode.Disabled)
                return false;
            return Execute((Func<LdapSession, bool>)((LdapSession client) => client.SetPassword(id, password, current)));
        }

        /// <summary>
        /// A null password is accepted only for Federated and NTLM; an empty string passes this
        /// check. Results that are not users, or no match at all, come back as null.
        /// </summary>
        public override Galdezo.Server.BLL.User Authenticate(AuthenticationMethod method, string username, string password)
        {
            if (password == null)
            {
                if (method != AuthenticationMethod.Federated && method != AuthenticationMethod.NTLM)
                    throw new RestBadRequestException();
            }
            return Execute((Func<LdapSession, Galdezo.Server.BLL.User>)((LdapSession client) => Convert(client.AuthenticateUser(username, password)) as Galdezo.Server.BLL.User));
        }

        /// <summary>
        /// Exposed as a REST function. A null path is passed straight through to ListContainers.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public System.Collections.Generic.IEnumerable<Container> Browse(string path = null)
        {
            return Execute((Func<LdapSession, List<Container>>)delegate (LdapSession client)
            {
                List<Galdezo.Server.IdentitySource.Ldap.Container> list = new List<Galdezo.Server.IdentitySource.Ldap.Container>();
                foreach (Galdezo.Ldap.Container item in client.ListContainers(path))
                {
                    list.Add(new Galdezo.Server.IdentitySource.Ldap.Container(item));
                }
                return list;
            });
        }

        /// <summary>
        /// Returns null when no federation is configured.
        /// </summary>
        public override Uri Logout(string username)
        {
            return Federation?.LogoutURI;
        }

        /// <summary>
        /// redirect_uri is optional in the parameters and passed on as null when absent. resource
        /// and login_hint are always sent, and Scope is added only when non-empty.
        /// </summary>
        public override Uri Authorize(string username, Dictionary<string, string> parameters)
        {
            string redirect_uri;
            if (!parameters.TryGetValue("redirect_uri", out redirect_uri))
                redirect_uri = null;
            Dictionary<string, string> extra = new Dictionary<string, string>()
            {
                {"resource", config.federation.Resource},
                {"login_hint", username }
            };
            if (!string.IsNullOrEmpty(config.federation.Scope))
                extra.Add("response_mode", config.federation.Scope);
            return federation.Authorize(config.federation.RedirectURI, null, redirect_uri, extra);
        }

        /// <summary>
        /// Redeems the code with the configured RedirectURI, then parses the access token or the ID
        /// token according to TokenType. The claim named by ClaimAttribute, or "upn" when none is
        /// set, must hold a non-empty string. A missing claim, an empty value or a non-string value
        /// such as a number fails the as-string cast and throws InvalidOperationException.
        /// </summary>
        public override Galdezo.Server.BLL.User VerifyAuthorizationCode(string code)
        {
            var response = federation.GetToken(code, config.federation.RedirectURI);
            if (response == null)
                throw new InvalidOperationException("Microsoft returned null response");
            JsonWebToken token = JsonWebToken.Parse(config.federation.TokenType == TokenType.AccessToken ? response.AccessToken : response.IDToken);
            string claimattribute = config.federation.ClaimAttribute;
            if (string.IsNullOrEmpty(claimattribute))
                claimattribute = "upn";
            if (!token.Claims.ContainsKey(claimattribute))
                throw new InvalidOperationException("Access token does not contain " + claimattribute + " attribute");
            string upn = token.Claims[claimattribute] as string;
            if (string.IsNullOrEmpty(upn))
                throw new InvalidOperationException("Access token does not contain " + claimattribute + " attribute");
            return Authenticate(AuthenticationMethod.Federated, upn);
        }
    }
}
