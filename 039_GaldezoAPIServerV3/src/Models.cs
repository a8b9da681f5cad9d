/*
 * Client-side models for a versioned REST API, plus the client that authenticates against it.
 * Entity classes carry RestProperty-marked fields and act on their own resource through the client
 * and path they inherit; they reach nested resources by building wrappers from that same path.
 * Collection classes take a RestClient and a parent path, append one fixed segment, and turn
 * Create, Get, List, Patch, Delete and Move into requests on that path or on path plus "/" plus an
 * id. ApiClient either reuses a supplied token or obtains one by password grant, refreshing it
 * when it can, and writes the Authorization header and expiry that later requests rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// The RestResource name and Entity type tie this class to a server type name; only properties
    /// marked RestProperty are part of the resource model.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.BLL.Action", Type = RestResourceType.Entity)]
    public class Action : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public string Type { get; set; }
        [RestProperty]
        public bool Enabled { get; set; }
        /// <summary>
        /// Position has a protected setter, so callers change it through Move, which posts the new
        /// position instead of patching the field.
        /// </summary>
        [RestProperty]
        public int Position { get; protected set; }
        [RestProperty]
        public bool IgnoreErrors { get; set; }
        [RestProperty]
        public ActionContext Context { get; set; }
        [RestProperty]
        public Dictionary<string, object> Settings { get; set; }

        /// <summary>
        /// Each read builds a fresh wrapper over this entity's client and path; nothing is cached
        /// between reads.
        /// </summary>
        public EntityAttributes Attributes => new EntityAttributes(client, path);

        /// <summary>
        /// Filters is not a stored value: each get fetches through a new EntityFilters wrapper, and
        /// each set writes straight back to it.
        /// </summary>
        public EntityFilter Filters
        {
            get
            {
                return new EntityFilters(client, path).Get();
            }
            set
            {
                // Assigning null deletes the filters; any other value is sent with replace set to
                // true.
                if (value == null)
                    new EntityFilters(client, path).Delete();
                else
                    new EntityFilters(client, path).Set(value, true);
            }
        }

        public Action() : base() {}
        public Action(Guid id) : base(id) {}

        /// <summary>
        /// Unlike the Filters setter, which always passes true, replace defaults to false here, so
        /// callers choose between the two behaviours.
        /// </summary>
        public EntityFilter Set(EntityFilter entityFilter, HashSet<string> changes, bool replace = false) => new EntityFilters(client, path).Set(entityFilter, replace);
        /// <summary>
        /// Sends this instance's own values; the result is whatever client.Patch returns, and this
        /// object's fields are not reassigned here.
        /// </summary>
        public Action Patch(HashSet<string> changes) => Patch(this, changes);
        public Action Patch(Action data, HashSet<string> changes) => client.Patch<Action>(path, data, changes.ToArray());
        public void Delete() { client.Delete(path); }
        /// <summary>
        /// Posts the position to this entity's path plus "/move"; for example, Move(3) on
        /// ".../actions/{id}" posts {"position": 3} to ".../actions/{id}/move".
        /// </summary>
        public void Move(int position) => client.Action(path + "/move", new Dictionary<string, object>() { { "position", position } });
    }
    /// <summary>
    /// Wraps the actions under one parent; for example, parent ".../actionsets/{setId}" gives
    /// ".../actionsets/{setId}/actions", and Get(id) reads ".../actions/{id}".
    /// </summary>
    public class Actions
    {
        private readonly RestClient client;
        private readonly string path;

        internal Actions(RestClient client, string parent)
        {
            this.client = client;
            // The parent path is used exactly as given, so the parent must not end in a slash or
            // the path would hold a double slash.
            this.path = parent + "/actions";
        }

        public Action Create(Action data) => client.Create(path, data);

        public Action Get(Guid id) => client.Get<Action>(path + "/" + id.ToString());

        public IEnumerable<Action> List() => client.List<Action>(path);
        /// <summary>
        /// The client folds the parameters into the request path before listing; the bare path is
        /// used for the overload without parameters.
        /// </summary>
        public IEnumerable<Action> List(IDictionary<string, object> parameters) => client.List<Action>(client.ConstructPath(path, parameters));

        /// <summary>
        /// The target comes from data.ID, so data must carry the id of an existing action.
        /// </summary>
        public Action Patch(Action data, HashSet<string> changes) => Patch(data.ID, data, changes);
        public Action Patch(Guid id, Action data, HashSet<string> changes) => client.Patch<Action>(path + "/" + id.ToString(), data, changes.ToArray());

        public void Delete(Guid id) => client.Delete(path + "/" + id.ToString());

        /// <summary>
        /// Same "/move" action as Action.Move, but addressed by id without first loading the
        /// entity.
        /// </summary>
        public void Move(Guid id, int position) => client.Action(path + "/" + id.ToString() + "/move", new Dictionary<string, object>() { { "position", position } });
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Has the same shape as Action, with an added Collection and scheduling fields, and it also
    /// owns a nested list of actions.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.BLL.ActionSet", Type = RestResourceType.Entity)]
    public class ActionSet : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public ActionSetType Type { get; set; }
        [RestProperty]
        public bool Enabled { get; set; }
        [RestProperty]
        public int Position { get; protected set; }
        [RestProperty]
        public string Collection { get; set; }
        [RestProperty]
        public ActionSetProcess Process { get; set; }
        [RestProperty]
        public ActionSetFrequency Frequency { get; set; }

        /// <summary>
        /// Actions of this set live under the set's own path, so each set has a separate action
        /// list.
        /// </summary>
        public Actions Actions => new Actions(client, path);

        public EntityAttributes Attributes => new EntityAttributes(client, path);

        public EntityFilter Filters
        {
            get
            {
                return new EntityFilters(client, path).Get();
            }
            set
            {
                if (value == null)
                    new EntityFilters(client, path).Delete();
                else
                    new EntityFilters(client, path).Set(value, true);
            }
        }

        public ActionSet() : base() { }
        public ActionSet(Guid id) : base(id) { }

        public EntityFilter Set(EntityFilter entityFilter, HashSet<string> changes, bool replace = false) => new EntityFilters(client, path).Set(entityFilter, replace);
        public ActionSet Patch(HashSet<string> changes) => Patch(this, changes);
        public ActionSet Patch(ActionSet data, HashSet<string> changes) => client.Patch<ActionSet>(path, data, changes.ToArray());
        public void Delete() { client.Delete(path); }
        public void Move(int position) => client.Action(path + "/move", new Dictionary<string, object>() { { "position", position } });
    }
    public class ActionSets
    {
        private readonly RestClient client;
        private readonly string path;

        internal ActionSets(RestClient client, string parent)
        {
            this.client = client;
            this.path = parent + "/actionsets";
        }

        public ActionSet Create(ActionSet data) => client.Create(path, data);

        public ActionSet Get(Guid id) => client.Get<ActionSet>(path + "/" + id.ToString());

        public IEnumerable<ActionSet> List() => client.List<ActionSet>(path);
        public IEnumerable<ActionSet> List(IDictionary<string, object> parameters) => client.List<ActionSet>(client.ConstructPath(path, parameters));

        public ActionSet Patch(ActionSet data, HashSet<string> changes) => Patch(data.ID, data, changes);
        public ActionSet Patch(Guid id, ActionSet data, HashSet<string> changes) => client.Patch<ActionSet>(path + "/" + id.ToString(), data, changes.ToArray());

        public void Delete(Guid id) => client.Delete(path + "/" + id.ToString());

        public void Move(Guid id, int position) => client.Action(path + "/" + id.ToString() + "/move", new Dictionary<string, object>() { { "position", position } });
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Agent properties all have protected setters, so an agent is only read and downloaded; there
    /// are no create, patch or delete calls.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.BLL.Agent", Type = RestResourceType.Entity)]
    public class Agent : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; protected set; }
        [RestProperty]
        public AgentPlatform Platform { get; protected set; }
        [RestProperty]
        public AgentType Type { get; protected set; } = AgentType.Windows;
        [RestProperty]
        public AgentFormat Format { get; protected set; }
        [RestProperty]
        public string Filename { get; protected set; }
        /// <summary>
        /// The defaults, Size -1 and Type Windows, apply to any instance whose properties are not
        /// otherwise set.
        /// </summary>
        [RestProperty]
        public long Size { get; protected set; } = -1;

        /// <summary>
        /// Each read issues a new GET to "/data" and hands the open stream to the caller.
        /// </summary>
        public Stream Data => client.Get(path + "/data");

        public Agent() : base() { }
        public Agent(Guid id) : base(id) { }
    }
    public class Agents
    {
        private readonly RestClient client;
        private readonly string path;

        internal Agents(RestClient client, string parent)
        {
            this.client = client;
            this.path = parent + "/agents";
        }

        public Agent Get(Guid id) => client.Get<Agent>(path + "/" + id.ToString());

        public IEnumerable<Agent> List() => client.List<Agent>(path);
        public IEnumerable<Agent> List(IDictionary<string, object> parameters) => client.List<Agent>(client.ConstructPath(path, parameters));

        /// <summary>
        /// Returns the agent's own Filename when it is not null; only when it is null is a fixed
        /// name chosen from Format.
        /// </summary>
        private string extension(Agent agent)
        {
            var filename = agent.Filename;

            if (filename != null)
                return agent.Filename;

            switch (agent.Format)
            {
                case AgentFormat.Preconfigured:
                    return "GaldezoPreconfiguredAgent.zip";
                case AgentFormat.WindowsInstaller:
                    return "GaldezoAgent.msi";
                // Any format without its own case, including values added later, falls back to the
                // executable name.
                default:
                    return "GaldezoAgent.exe";
            }
        }

        /// <summary>
        /// Makes two requests: one to load the agent's metadata, so Format and Filename are known,
        /// and a second to fetch the data.
        /// </summary>
        public void Download(Guid id, string path) => Download(Get(id), path);
        public void Download(Agent agent, string path)
        {
            var stream = agent.Data;
            // An existing directory gets a file named by extension(agent) inside it; any other
            // path is used as the file path itself, and FileMode.Create overwrites an existing
            // file while FileShare.None locks it during the copy.
            using (var file = File.Open(Directory.Exists(path) ? Path.Combine(path, extension(agent)) : path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                stream.CopyTo(file);
        }
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Holds either a preset token with no credential, or a credential with an OAuth2 client;
    /// Authenticate branches on which of the two is present.
    /// </summary>
    public class ApiClient : RestClient
    {
        private readonly OAuth2.OAuth2Client authentication;
        private readonly NetworkCredential credential;
        private OAuth2.OAuth2Token token;

        /// <summary>
        /// In this mode credential stays null, so Authenticate never requests or refreshes a token
        /// and only applies this one; expiresIn is the OAuth2 lifetime in seconds, 900 by default.
        /// </summary>
        public ApiClient(Uri service, string token, string type = "Bearer", int expiresIn = 900) : base(service)
        {
            this.token = new OAuth2.OAuth2Token(new Dictionary<string, object>() { { OAuth2.Attribute.AccessToken, token }, { OAuth2.Attribute.TokenType, type }, { OAuth2.Attribute.ExpiresIn, expiresIn } });
            // Loads the model from the assembly that contains ApiClient, which holds the
            // attributed classes in this file.
            Model.Load(Assembly.GetAssembly(typeof(ApiClient)));
        }

        /// <summary>
        /// A non-null domain is prefixed with a backslash, so domain "CORP" and user "svc" give
        /// "CORP\svc"; a null domain leaves the user name alone.
        /// </summary>
        public ApiClient(Uri service, NetworkCredential credential) : this(service, (credential.Domain != null ? credential.Domain + "\\" : "") + credential.UserName, credential.Password) { }
        public ApiClient(Uri service, string username, string password) : base(service)
        {
            credential = new NetworkCredential(username, password);
            Model.Load(Assembly.GetAssembly(typeof(ApiClient)));

            var issuer = new Uri(new Uri(service.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.Unescaped)), "/services/oauth/v2/token");

            authentication = new OAuth2.OAuth2Client("GaldezoAPI", issuer);
        }

        /// <summary>
        /// Refreshes or obtains the token when credentials exist, then applies whatever token is
        /// held to the Authorization header and records when it expires.
        /// </summary>
        public override void Authenticate()
        {
            if (credential != null)
            {
                // A password grant is used when there is no token yet or the current one has no
                // refresh token.
                if (token == null || token.RefreshToken == null)
                    token = authentication.GetToken(credential.UserName, credential.Password, new Dictionary<string, string>() { { OAuth2.Attribute.Grant, OAuth2.GrantType.Password } });
                else if (token.RefreshToken != null)
                {
                    // Any failure in Refresh falls back to a full password grant; an exception
                    // from that second grant is not caught.
                    try
                    {
                        token = authentication.Refresh(token);
                    }
                    catch
                    {
                        token = authentication.GetToken(credential.UserName, credential.Password, new Dictionary<string, string>() { { OAuth2.Attribute.Grant, OAuth2.GrantType.Password } });
                    }
                }
            }

            // The header value is the token type and the access token joined by a space, for
            // example "Bearer abc".
            if (token != null)
                headers[HttpRequestHeader.Authorization.ToString()] = token.TokenType + " " + token.AccessToken;
            else
                headers.Remove(HttpRequestHeader.Authorization.ToString());

            // With no token the expiry falls back to the current UTC time.
            expires = token?.Expires ?? DateTime.UtcNow;
        }
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Type has a protected setter, while the other fields can be patched; subclasses such as
    /// AuthenticatorRadius add provider-specific settings.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.BLL.Authenticator", Type = RestResourceType.Entity)]
    public class Authenticator : Entity<Guid>
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public bool Enabled { get; set; }
        [RestProperty]
        public string Identifier { get; set; }
        [RestProperty]
        public string Type { get; protected set; }
        [RestProperty]
        public AuthenticatorAuthType AuthType { get; set; }
        [RestProperty]
        public string Description { get; set; }

        /// <summary>
        /// Both wrappers are rebuilt on each read from this authenticator's path; events are
        /// limited to the Auditing kind.
        /// </summary>
        public Events AuditingEvents => new Events(client, path, EventKind.Auditing);
        public AuthenticatorIdentitySources AuthenticatorIdentitySources => new AuthenticatorIdentitySources(client, path);

        public Authenticator() : base() { }
        /// <summary>
        /// The id constructor is internal, so code outside this assembly cannot build an
        /// Authenticator by id.
        /// </summary>
        internal Authenticator(Guid id) : base(id) { }

        public Authenticator Patch(HashSet<string> changes) => Patch(this, changes);
        public Authenticator Patch(Authenticator data, HashSet<string> changes) => client.Patch<Authenticator>(path, data, changes.ToArray());
        public void Delete() { client.Delete(path); }
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// The parameterless constructor chains to the id constructor with Guid.Empty rather than to a
    /// parameterless base.
    /// </summary>
    [RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.EventCollector.Database.Provider")]
    public class EventCollectorDatabase : EventCollector
    {
        public EventCollectorDatabase() : this(Guid.Empty) { }
        public EventCollectorDatabase(Guid id) : base(id) { }
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Links one authenticator to one identity source; the two EntityRef fields are read-only,
    /// while Prefix and Suffix can be patched.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.BLL.IdentitySourceAuthenticator", Type = RestResourceType.Entity)]
    public class IdentitySourceAuthenticator : Entity<Guid>
    {
        [RestProperty]
        public Authenticator Authenticator { get; set; }
        [RestProperty]
        public EntityRef AuthenticatorRef { get; protected set; }
        [RestProperty]
        public EntityRef IdentitySourceRef { get; protected set; }
        [RestProperty]
        public string Prefix { get; set; }
        [RestProperty]
        public string Suffix { get; set; }

        public IdentitySourceAuthenticator() : base() { }
        public IdentitySourceAuthenticator(Guid id) : base(id) { }

        public IdentitySourceAuthenticator Patch(HashSet<string> changes) => Patch(this, changes);
        /// <summary>
        /// Patch goes to path plus "/authenticator", while Delete uses the bare path.
        /// </summary>
        public IdentitySourceAuthenticator Patch(IdentitySourceAuthenticator data, HashSet<string> changes) => client.Patch<IdentitySourceAuthenticator>(path + "/authenticator", data, changes.ToArray());
        public void Delete() { client.Delete(path); }
    }
    /// <summary>
    /// Addresses the links from either side of the relation; the segment is fixed when the wrapper
    /// is built.
    /// </summary>
    public class AuthenticatorIdentitySources
    {
        private readonly RestClient client;
        private readonly string path;

        internal AuthenticatorIdentitySources(RestClient client, string parent, string role = "authenticator")
        {
            this.client = client;

            // Only the exact, case-sensitive role "identitysource" selects
            // "/authenticatoridentitysources"; the default "authenticator" and any other value
            // select "/identitysources".
            if (role == "identitysource")
                path = parent + "/authenticatoridentitysources";
            else
                path = parent + "/identitysources";
        }
        /// <summary>
        /// Create and List both use the "/authenticator" sub-path of the collection, while single
        /// items are addressed under "/embedded/{id}".
        /// </summary>
        public IdentitySourceAuthenticator Create(IdentitySourceAuthenticator data) => client.Create(path + "/authenticator", data);

        /// <summary>
        /// Get reads "/embedded/{id}/authenticator", but Patch and Delete address "/embedded/{id}"
        /// without that suffix.
        /// </summary>
        public IdentitySourceAuthenticator Get(Guid id) => client.Get<IdentitySourceAuthenticator>(path + "/embedded/" + id.ToString() + "/authenticator");

        public IEnumerable<IdentitySourceAuthenticator> List() => client.List<IdentitySourceAuthenticator>(path + "/authenticator");
        public IEnumerable<IdentitySourceAuthenticator> List(IDictionary<string, object> parameters) => client.List<IdentitySourceAuthenticator>(client.ConstructPath(path + "/authenticator", parameters));

        public IdentitySourceAuthenticator Patch(IdentitySourceAuthenticator data, HashSet<string> changes) => Patch(data.ID, data, changes);
        public IdentitySourceAuthenticator Patch(Guid id, IdentitySourceAuthenticator data, HashSet<string> changes) => client.Patch<IdentitySourceAuthenticator>(path + "/embedded/" + id.ToString(), data, changes.ToArray());

        public void Delete(Guid id) => client.Delete(path + "/embedded/" + id.ToString());
    }
}
namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// A nested value rather than an entity: it has no id or path of its own and exists only inside
    /// an AuthenticatorRadius's Servers array.
    /// </summary>
    [RestResource]
    public class AuthenticatorRadiusServer
    {
        [RestProperty]
        public string Name { get; set; }
        [RestProperty]
        public string Address { get; set; }
        /// <summary>
        /// 1812 is the standard RADIUS authentication port; Retry defaults to 1 and Timeout to 5
        /// unless set.
        /// </summary>
        [RestProperty]
        public ushort Port { get; set; } = 1812;
        [RestProperty]
        public string SharedSecret { get; set; }
        [RestProperty]
        public RadiusEncryptionType Encryption { get; set; }
        [RestProperty]
        public int Priority { get; set; }
        [RestProperty]
        public int Retry { get; set; } = 1;
        [RestProperty]
        public int Timeout { get; set; } = 5;
    }
    /// <summary>
    /// Extends Authenticator with an array of RADIUS servers; all other fields and calls come from
    /// the base class.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.Authenticator.Radius.Provider", Type = RestResourceType.Entity)]
    public class AuthenticatorRadius : Authenticator
    {
        [RestProperty]
        public AuthenticatorRadiusServer[] Servers { get; set; }

        public AuthenticatorRadius() : base() { }
        public AuthenticatorRadius(Guid id) : base(id) { }
    }
    /// <summary>
    /// Create and Get are typed as the base Authenticator, so a subclass such as
    /// AuthenticatorRadius is passed and returned as that base type.
    /// </summary>
    public class Authenticators
    {
        private readonly RestClient client;
        private readonly string path;

        internal Authenticators(RestClient client, string parent)
        {
            this.client = client;
            this.path = parent + "/authenticators";
        }

        public Authenticator Create(Authenticator data) => client.Create(path, data);

        public Authenticator Get(Guid id) => client.Get<Authenticator>(path + "/" + id.ToString());

        public IEnumerable<Authenticator> List() => client.List<Authenticator>(path);
        public IEnumerable<Authenticator> List(IDictionary<string, object> parameters) => client.List<Authenticator>(client.ConstructPath(path, parameters));

        public Authenticator Patch(Authenticator data, HashSet<string> changes) => Patch(data.ID, data, changes);
        public Authenticator Patch(Guid id, Authenticator data, HashSet<string> changes) => client.Patch<Authenticator>(path + "/" + id.ToString(), data, changes.ToArray());

        public void Delete(Guid id) => client.Delete(path + "/" + id.ToString());
    }
}
