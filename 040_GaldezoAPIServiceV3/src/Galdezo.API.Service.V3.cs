using Galdezo.OAuth2;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;

internal static class VersionInfo {
	internal static Int32 Major, Minor, Patch, Revision;

	internal static String Prerelease;
	internal static String Tag;

	static VersionInfo() {
		Major = 4;
		Minor = 2;
		Patch = 3735;
		Revision = 5913;
		Prerelease = "";
		Tag = nameof(VersionInfo);

        if (String.IsNullOrWhiteSpace(Prerelease) || 
            Prerelease.Equals(@"local", StringComparison.OrdinalIgnoreCase) ||
            Prerelease.Equals(@"$(PreRelease)", StringComparison.OrdinalIgnoreCase) ||
            Prerelease.StartsWith(@"$(", StringComparison.OrdinalIgnoreCase)) {
            Tag = nameof(VersionInfo);
        } else {
            Tag = Prerelease;
        }
	}

    internal static String GetVersion() {
        return Major.ToString() + "." + Minor.ToString() + "." + Patch.ToString() + "." + Revision.ToString() +
               ( Tag.Equals(nameof(VersionInfo)) ? "" : "-" + Tag);
    }
}

namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Action")]
    public class Action : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Name of the action
        /// </summary>
        [RestProperty]
        public String Name { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Action type (Example PowerShell)
        /// </summary>
        [RestProperty]
        public String Type { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Is action enabled
        /// </summary>
        [RestProperty]
        public Boolean Enabled { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Ignore action errors and continue run whole ActionSet even if this action fail
        /// </summary>
        [RestProperty]
        public Boolean IgnoreErrors { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Where the action will be performed
        /// </summary>
        [RestProperty]
        public ActionContext Context { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Additional settings for action
        /// </summary>
        [RestProperty]
        public Dictionary<string, object> Settings { get; protected set; }
        
        // [rest:property]
        /// <summary>
        /// Filters applied to this entity
        /// </summary>
        [RestProperty]
        public EntityFilter Filters { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Attributes used to identify this action
        /// </summary>
        [RestProperty]
        public IEnumerable<Attribute> Attributes { get; protected set; }

        internal Action() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.ActionSet")]
    public class ActionSet : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Name of the action set
        /// </summary>
        [RestProperty]
        public String Name { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Collection of actions in the action set
        /// </summary>
        [RestProperty]
        public String Collection { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Action set type
        /// </summary>
        [RestProperty]
        public ActionSetType Type { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Is actions set enabled
        /// </summary>
        [RestProperty]
        public Boolean Enabled { get; protected set; }

        // [rest:property]
        /// <summary>
        /// When will action set be processed
        /// </summary>
        [RestProperty]
        public ActionSetProcess Process { get; protected set; }

        // [rest:property]
        /// <summary>
        /// How often will action set be processed
        /// </summary>
        [RestProperty]
        public ActionSetFrequency Frequency { get; protected set; }

        // [rest:property]
        /// <summary>
        /// List of actions in the action set
        /// </summary>
        [RestProperty]
        public IEnumerable<Action> Actions { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Filters applied to this entity
        /// </summary>
        [RestProperty]
        public EntityFilter Filters { get; protected set; }

        internal ActionSet() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    public class ApiClient : RestClient {
        private readonly OAuth2Client oauth2Client;
        private readonly NetworkCredential networkCredential;
        private readonly Boolean useNtlmAuthentication;
        private OAuth2Token token;

        public ApiClient(Uri service, String username, String password)
            : this(service, username, password, false) {
        }

        public ApiClient(Uri service, String username, String password, Boolean useNtlmAuthentication)
            : base(service) {
            // Store attributes as necessary
            this.useNtlmAuthentication = useNtlmAuthentication;

            // Load model
            Model.Load(Assembly.GetAssembly(typeof(ApiClient)));

            // Setup the authentication service URI
            Uri authenticate = new Uri(new Uri(service.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.Unescaped)), "Galdezo/Authenticate");

            // Setup the HTTP client
            HttpClient httpClient = null;
            if (useNtlmAuthentication) {

                String domain, user;
                Int32 idx = username.IndexOf('\\');

                if (idx != -1) {
                    domain = username.Substring(0, idx);
                    user = username.Substring(idx + 1);
                } else {
                    domain = null;
                    user = username;
                }

                networkCredential = new NetworkCredential(user, password, domain);

                CredentialCache credential = new CredentialCache{ { authenticate, "NTLM", networkCredential } };

                httpClient = new HttpClient(new HttpClientHandler {
                    UseDefaultCredentials = false,
                    Credentials = credential
                });

            } else {
                networkCredential = new NetworkCredential(username, password);
            }

            // Setup the OAuth2 client
            oauth2Client = new OAuth2Client("APIService", authenticate, useNtlmAuthentication ? httpClient : null);
        }

        public override void Authenticate() {
            if (token != null) {
                String rt = token.RefreshToken;
                if (rt != null) {
                    try {
                        token = oauth2Client.Refresh(token);
                    } catch {
                        token = null;
                    }
                }
            }

            if (token == null || token.RefreshToken == null) {
                if (useNtlmAuthentication) {
                    token = oauth2Client.GetTokenNtlm(new Dictionary<string, string> { { "replaceToken", "true" } });
                } else {
                    token = oauth2Client.GetToken(networkCredential.UserName, networkCredential.Password, new Dictionary<string, string> { { "replaceToken", "true" } });
                }
            }

            this.headers[HttpRequestHeader.Authorization.ToString()] = token == null ? null : token.TokenType + " " + token.AccessToken;
            this.expires = token?.Expires ?? DateTime.UtcNow;
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Attribute")]
    public class Attribute : Entity<String> {

        // [rest:property]
        /// <summary>
        /// Attribute type
        /// </summary>
        [RestProperty]
        public EntityType Type { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Additional attribute settings
        /// </summary>
        [RestProperty]
        public Dictionary<string, object> Settings { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Model that attribute was fetched from
        /// </summary>
        [RestProperty]
        public Entity<Guid> Link { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Referenced model
        /// </summary>
        [RestProperty]
        public EntityRef Reference { get; protected set; }
        
        internal Attribute() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    public class Categories {
        private readonly ApiClient client;

        internal Categories(ApiClient client) {
            this.client = client;
        }

        public Category Get(System.Guid id) {
            return this.client.Get<Category>($"Categories/{id.ToString()}");
        }
        
        public IEnumerable<Category> List(out Int32 count, IDictionary<String, Object> parameters = null) {
            String path = this.client.ConstructPath($"Categories", parameters);
            return this.client.List<Category>(path, out count);
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Category")]
    public class Category : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Gets the name of the category
        /// </summary>
        [RestProperty]
        public String Name { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the icon of the category
        /// </summary>
        [RestProperty]
        public Content Icon { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the color of the category
        /// </summary>
        [RestProperty]
        public String Color { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the description of the category
        /// </summary>
        [RestProperty]
        public String Description { get; protected set; }

        internal Category() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Content")]
    public class Content : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Hashed content
        /// </summary>
        [RestProperty]
        public String Hash { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Content size in bytes
        /// </summary>
        [RestProperty]
        public Int64 Size { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Content modification date
        /// </summary>
        [RestProperty]
        public DateTime Modified { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Actual name of the content
        /// </summary>
        [RestProperty]
        public String Filename { get; protected set; }

        internal Content() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    public class Contents {
        private readonly ApiClient client;

        internal Contents(ApiClient client) {
            this.client = client;
        }

        public Stream Download(Guid id) {
            return this.client.Get($"Content/{id.ToString()}/Blob");
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity)]
    public abstract class Entity<TKey> : IRestClientEntity<TKey>, IRestClientEntity {
        /// <summary>
        /// Gets the client this entity is part of
        /// </summary>
        protected ApiClient client;

        // [rest:property]
        /// <summary>
        /// Gets the ID of the entity
        /// </summary>
        [RestProperty]
        public TKey ID { get; protected set; }

        String IRestClientEntity.ID { get { return this.ID.ToString(); } }

        String IRestClientEntity.Path { get; set; }

        Object IRestClientEntity.Context {
            get { return this.client; }
            set { this.client = value as ApiClient; }
        }
    }
}
namespace Galdezo.API.Service.V3 {
    public class EntityRef : Entity<Guid> {
        private EntityType _type;
        private String _name;
        [RestProperty]
        public EntityType Type {
            get { return _type; }
            protected set { _type = value; }
        }
        [RestProperty]
        public String Name {
            get { return _name; }
            protected set { _name = value; }
        }

        internal EntityRef() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Filter")]
    public class Filter : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Filter type
        /// </summary>
        [RestProperty]
        public String Type { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Filter value
        /// </summary>
        [RestProperty]
        public String Value { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Filter operator
        /// </summary>
        [RestProperty]
        public FilterOperator Operator { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the context of the filter
        /// </summary>
        [RestProperty]
        public FilterContext Context { get; protected set; } = FilterContext.Device;

        // [rest:property]
        /// <summary>
        /// Other parameters specific per Filter Type
        /// </summary>
        [RestProperty]
        public Dictionary<string, object> Settings { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the List of Attributes
        /// </summary>
        [RestProperty]
        public IEnumerable<Attribute> Attributes { get; protected set; }

        internal Filter() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.EntityFilter")]
    public class EntityFilter : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Filters operator
        /// </summary>
        [RestProperty]
        public FilterSetOperator Operator { get; protected set; }

        // [rest:property]
        /// <summary>
        /// List of filter sets
        /// </summary>
        [RestProperty]
        public IEnumerable<FilterSet> Sets { get; protected set; }

        internal EntityFilter() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.FilterSet")]
    public class FilterSet : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// List of filters in the set
        /// </summary>
        [RestProperty]
        public IEnumerable<Filter> Filters { get; protected set; }

        internal FilterSet() {
        }

    }
}
namespace Galdezo.API.Service.V3 {
    public class IdentityRef : Entity<String> {
        private IdentityType _type;
        private String _name, _displayName;
        [RestProperty]
        public IdentityType Type {
            get { return _type; }
            protected set { _type = value; }
        }
        [RestProperty]
        public String Name {
            get { return _name; }
            protected set { _name = value; }
        }
        [RestProperty]
        public String DisplayName {
            get { return _displayName; }
            protected set { _displayName = value; }
        }
        internal IdentityRef() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.Package")]
    public class Package : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// Gets the name of the package
        /// </summary>
        [RestProperty]
        public String Name { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the icon of the package
        /// </summary>
        [RestProperty]
        public Content Icon { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the type of the package
        /// </summary>
        [RestProperty]
        public String Type { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets whether the package is enabled
        /// </summary>
        [RestProperty]
        public Boolean Enabled { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the display name of the package
        /// </summary>
        [RestProperty]
        public String DisplayName { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the excerpt of the package
        /// </summary>
        [RestProperty]
        public String Excerpt { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the description of the package
        /// </summary>
        [RestProperty]
        public String Description { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the notes of the package
        /// </summary>
        [RestProperty]
        public String Notes { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the website of the package
        /// </summary>
        [RestProperty]
        public String Website { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets whether the package is available offline
        /// </summary>
        [RestProperty]
        public Boolean Offline { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets whether the package is available on the web
        /// </summary>
        [RestProperty]
        public Boolean Web { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets whether the package is featured
        /// </summary>
        [RestProperty]
        public Boolean Featured { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the priority of the package
        /// </summary>
        [RestProperty]
        public Int32 Priority { get; protected set; } = 1000;

        // [rest:property]
        /// <summary>
        /// Gets whether the package can be launched automatically
        /// </summary>
        [RestProperty]
        public Boolean AutoLaunchable { get; protected set; } = true;

        // [rest:property]
        /// <summary>
        /// The version of the package that is staged to be published
        /// </summary>
        [RestProperty]
        public PackageSnapshot Version { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets or Sets the Attributes
        /// </summary>
        [RestProperty]
        public IEnumerable<Attribute> Attributes { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the Entitlements associated with the package
        /// </summary>
        [RestProperty]
        public IEnumerable<PackageEntitlement> Entitlements { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Gets the Media items associated with the package
        /// </summary>
        [RestProperty]
        public IEnumerable<PackageMedia> Media { get; protected set; }

        // [rest:property]
        /// <summary>
        /// The categories the package is in
        /// </summary>
        [RestProperty]
        public IEnumerable<Category> Categories { get; protected set; }

        // [rest:property]
        /// <summary>
        /// The tags of the package
        /// </summary>
        [RestProperty]
        public IEnumerable<Tag> Tags { get; protected set; }

        internal Package() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource]
    public class PackageEntitlementIcons {
        [RestProperty]
        public Boolean Workspace { get; protected set; }

        [RestProperty]
        public Boolean Desktop { get; protected set; }

        [RestProperty]
        public Boolean Taskbar { get; protected set; }

        [RestProperty]
        public Boolean StartMenu { get; protected set; }

        [RestProperty]
        public Boolean MacDesktop { get; protected set; }
	}
}
namespace Galdezo.API.Service.V3 {
    [RestResource]
    public class PackageEntitlementEvent {
        [RestProperty]
        public PackageEvent Type { get; protected set; }
        [RestProperty]
        public ActionSetType ActionSet { get; protected set; }
        [RestProperty]
        public String Collection { get; protected set; }
	}
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.PackageEntitlement")]
    public class PackageEntitlement : Entity<String> {

        // [rest:property]
        /// <summary>
        /// The entity that is entitled to the package
        /// </summary>
        [RestProperty]
        public IdentityRef Identity { get; protected set; }

        // [rest:property]
        /// <summary>
        /// The publish status of the item
        /// </summary>
        [RestProperty]
        public PackageEntitlementPublish Publish { get; protected set; }

        // [rest:property]
        /// <summary>
        /// The snapshot stage of the entitlement
        /// </summary>
        [RestProperty]
        public PackageSnapshotType Stage { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Events of the entitlement
        /// </summary>
        [RestProperty]
        public IEnumerable<PackageEntitlementEvent> Events { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Package Entitlement Icons
        /// </summary>
        [RestProperty]
        public PackageEntitlementIcons Icons { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Determines if the identity is able to approve the entitlement
        /// </summary>
        [RestProperty]
        public Boolean Approver { get; protected set; }


        internal PackageEntitlement() {
        }
    }
}
namespace Galdezo.API.Service.V3 {
    [RestResource(Type = RestResourceType.Entity, Name = @"Galdezo.Server.BLL.Service.PackageMedia")]
    public class PackageMedia : Entity<Guid> {

        // [rest:property]
        /// <summary>
        /// The type of media
        /// </summary>
        [RestProperty]
        public PackageMediaType Type { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Name of the item
        /// </summary>
        [RestProperty]
        public String Name { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Description of the item
        /// </summary>
        [RestProperty]
        public String Description { get; protected set; }

        // [rest:property]
        /// <summary>
        /// Content for the item, for example the image associated
        /// </summary>
        [RestProperty]
        public Content Content { get; protected set; }

        // [rest:property]
        /// <summary>
        /// An Url, that can be used when Type is Url
        /// </summary>
        [RestProperty]
        public Uri Url { get; protected set; }

        internal PackageMedia() {
        }
    }
}
