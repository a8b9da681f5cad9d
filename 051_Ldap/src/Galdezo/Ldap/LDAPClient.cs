using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;

namespace Galdezo.Ldap {

	/// <summary>
	/// Client of an LDAP directory: the contexts added with <see cref="AddContext"/> bound where users
	/// and groups are looked up. Each operation opens its own connection.
	/// </summary>
	public class LDAPClient {
		private readonly DirectoryType type;
		private readonly string address;
		private readonly int port;
		private readonly bool secure;
		private readonly NetworkCredential credential;
		private readonly Dictionary<string, byte[]> photos;
		private readonly List<SearchOptions> contexts = new List<SearchOptions>();
		internal readonly AttributeNameMap attributes;

		/// <summary>
		/// Entries per page of a search.
		/// </summary>
		public int PageSize { get; set; } = 1000;

		/// <summary>
		/// Connection timeout in seconds.
		/// </summary>
		public int ConnectionTimeout { get; set; } = 15;

		/// <summary>
		/// Search time limit in seconds.
		/// </summary>
		public int SearchTimeout { get; set; } = 15;

		public Users Users { get; }

		public Groups Groups { get; }

		public Containers Containers { get; }

		public LDAPClient(DirectoryType type, string address, int port, bool secure, NetworkCredential credential, bool cachePhotos = false) {
			this.type = type;
			this.address = address ?? throw new ArgumentNullException(nameof(address));
			this.port = port;
			this.secure = secure;
			this.credential = credential;
			this.photos = cachePhotos ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) : null;
			this.attributes = DirectoryProfiles.GetProfile(type);
			this.Users = new Users(this);
			this.Groups = new Groups(this);
			this.Containers = new Containers(this);
		}

		/// <summary>
		/// Adds a context (a base DN) searched for users and/or groups.
		/// </summary>
		public void AddContext(ContextScope scope, string dn, bool users, bool groups) {
			this.contexts.Add(new SearchOptions(dn, scope, groups, users));
		}

		/// <summary>
		/// Verifies a user's password by binding as the user.
		/// </summary>
		public bool VerifyAuthorization(User user, string password) {
			if (user == null) {
				throw new ArgumentNullException(nameof(user));
			}
			if (string.IsNullOrEmpty(password)) {
				return false;
			}
			try {
				using (this.Connect(new NetworkCredential(user.DN, password), AuthType.Basic)) {
					return true;
				}
			} catch (LdapException e) when (e.Code == LdapErrorCode.InvalidCredentials) {
				return false;
			}
		}

		private LdapConnection Connect() {
			return this.Connect(this.credential, DirectoryProfiles.GetAuthType(this.type));
		}

		private LdapConnection Connect(NetworkCredential credential, AuthType authType) {
			var connection = new LdapConnection(new LdapDirectoryIdentifier(this.address, this.port), credential, credential == null ? AuthType.Anonymous : authType);
			try {
				connection.SessionOptions.ProtocolVersion = 3;
				connection.SessionOptions.SecureSocketLayer = this.secure;
				connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
				connection.Timeout = TimeSpan.FromSeconds(this.ConnectionTimeout);
				connection.Bind();
				return connection;
			} catch (DirectoryException e) {
				connection.Dispose();
				throw Translate(e);
			}
		}

		private static LdapException Translate(DirectoryException e) {
			var code = LdapErrorCode.Unknown;
			if (e is System.DirectoryServices.Protocols.LdapException le) {
				switch (le.ErrorCode) {
					case 49:
						code = LdapErrorCode.InvalidCredentials;
						break;
					case 50:
						code = LdapErrorCode.AccessDenied;
						break;
					case 51:
					case 52:
					case 81:
					case 91:
						code = LdapErrorCode.Unavailable;
						break;
					case 85:
						code = LdapErrorCode.Retry;
						break;
				}
			} else if (e is DirectoryOperationException oe) {
				switch (oe.Response?.ResultCode) {
					case ResultCode.InsufficientAccessRights:
						code = LdapErrorCode.AccessDenied;
						break;
					case ResultCode.Busy:
					case ResultCode.Unavailable:
						code = LdapErrorCode.Unavailable;
						break;
					case ResultCode.TimeLimitExceeded:
						code = LdapErrorCode.Retry;
						break;
				}
			}
			return new LdapException(code, e.Message);
		}

		private List<SearchResultEntry> Search(LdapConnection connection, string baseDn, string filter, SearchScope scope, string[] names) {
			var result = new List<SearchResultEntry>();
			var request = new SearchRequest(baseDn, filter, scope, names != null && names.Length > 0 ? names : null) {
				TimeLimit = TimeSpan.FromSeconds(this.SearchTimeout)
			};
			var paging = new PageResultRequestControl(this.PageSize);
			if (scope != SearchScope.Base) {
				request.Controls.Add(paging);
			}
			try {
				while (true) {
					var response = (SearchResponse) connection.SendRequest(request);
					foreach (SearchResultEntry entry in response.Entries) {
						result.Add(entry);
					}
					var page = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
					if (page == null || page.Cookie == null || page.Cookie.Length == 0) {
						break;
					}
					paging.Cookie = page.Cookie;
				}
			} catch (DirectoryOperationException e) when (e.Response?.ResultCode == ResultCode.NoSuchObject) {
				// the base does not exist: nothing found
			} catch (DirectoryException e) {
				throw Translate(e);
			}
			return result;
		}

		/// <summary>
		/// The filter of a type's object classes, on the profile's object class attribute; only Active Directory
		/// knows the computer class (elsewhere the filter would match nothing).
		/// </summary>
		private string ClassFilter(DirectoryObjectType type) {
			var objectClass = this.attributes.UserAttributes.ObjectClassAttribute;
			if (type == DirectoryObjectType.Group) {
				return @"(|(" + objectClass + @"=group)(" + objectClass + @"=groupOfNames)(" + objectClass + @"=groupOfUniqueNames))";
			}
			return this.type == DirectoryType.ActiveDirectory ? @"(&(" + objectClass + @"=person)(!(" + objectClass + @"=computer)))" : @"(" + objectClass + @"=person)";
		}

		private static string Escape(string value) {
			var sb = new StringBuilder(value.Length);
			foreach (var c in value) {
				if (c == '*' || c == '(' || c == ')' || c == '\\' || c == '\0') {
					sb.Append('\\').Append(((int) c).ToString(@"x2"));
				} else {
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		private static bool IsDn(string id) {
			return id.IndexOf('=') > 0 && id.IndexOf(',') > 0;
		}

		/// <summary>
		/// The filter that finds an object by id: its GUID, else its name or principal name.
		/// </summary>
		private string IdFilter(DirectoryObjectType type, string id) {
			if (Guid.TryParse(id, out var guid)) {
				var guidAttribute = type == DirectoryObjectType.Group ? this.attributes.GroupAttributes.GroupObjectGuidAttribute : this.attributes.UserAttributes.ObjectGuidAttribute;
				return @"(" + guidAttribute + @"=" + string.Concat(guid.ToByteArray().Select(b => @"\" + b.ToString(@"x2"))) + @")";
			}
			if (type == DirectoryObjectType.Group) {
				return @"(" + this.attributes.GroupAttributes.GroupNameAttribute + @"=" + Escape(id) + @")";
			}
			return @"(|(" + this.attributes.UserAttributes.SamAccountNameAttribute + @"=" + Escape(id) + @")(" + this.attributes.UserAttributes.UserPrincipalNameAttribute + @"=" + Escape(id) + @"))";
		}

		private DirectoryObject Create(DirectoryObjectType type, SearchResultEntry entry) {
			return type == DirectoryObjectType.Group ? (DirectoryObject) new Group(entry, this.attributes) : new User(entry, this.attributes);
		}

		private SearchResultEntry Find(LdapConnection connection, DirectoryObjectType type, string id, string[] names) {
			if (IsDn(id)) {
				return this.Search(connection, id, ClassFilter(type), SearchScope.Base, names).FirstOrDefault();
			}
			var filter = @"(&" + ClassFilter(type) + this.IdFilter(type, id) + @")";
			foreach (var context in this.contexts) {
				if (!context.IsRecursiveFor(type)) {
					continue;
				}
				var entry = this.Search(connection, context.BaseDn, filter, context.Scope == ContextScope.Base ? SearchScope.OneLevel : SearchScope.Subtree, names).FirstOrDefault();
				if (entry != null) {
					return entry;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets a user or group by GUID, name or DN; null when not found.
		/// </summary>
		internal DirectoryObject Get(DirectoryObjectType type, string id, string[] names) {
			using (var connection = this.Connect()) {
				var entry = this.Find(connection, type, id, names);
				return entry == null ? null : this.Create(type, entry);
			}
		}

		/// <summary>
		/// Lists the users or groups of all contexts that hold that type.
		/// </summary>
		internal IEnumerable<DirectoryObject> List(DirectoryObjectType type, string[] names) {
			var result = new List<DirectoryObject>();
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (var connection = this.Connect()) {
				foreach (var context in this.contexts) {
					if (!context.IsRecursiveFor(type)) {
						continue;
					}
					foreach (var entry in this.Search(connection, context.BaseDn, ClassFilter(type), context.Scope == ContextScope.Base ? SearchScope.OneLevel : SearchScope.Subtree, names)) {
						if (seen.Add(entry.DistinguishedName)) {
							result.Add(this.Create(type, entry));
						}
					}
				}
			}
			return result;
		}

		private static IEnumerable<string> Values(SearchResultEntry entry, string name) {
			if (name == null || !entry.Attributes.Contains(name)) {
				return Array.Empty<string>();
			}
			return (string[]) entry.Attributes[name].GetValues(typeof(string));
		}

		/// <summary>
		/// The groups the object is a member of; with recursive, also the groups those are members of.
		/// </summary>
		internal IEnumerable<Group> Memberships(DirectoryObjectType type, string id, bool recursive) {
			var result = new List<Group>();
			using (var connection = this.Connect()) {
				var entry = this.Find(connection, type, id, null);
				if (entry == null) {
					return result;
				}
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				var pending = new Queue<string>(Values(entry, type == DirectoryObjectType.Group ? this.attributes.GroupAttributes.GroupMemberOfAttribute : this.attributes.UserAttributes.MemberOfAttribute));
				while (pending.Count > 0) {
					var dn = pending.Dequeue();
					if (!seen.Add(dn)) {
						continue;
					}
					var group = this.Search(connection, dn, ClassFilter(DirectoryObjectType.Group), SearchScope.Base, null).FirstOrDefault();
					if (group == null) {
						continue;
					}
					result.Add(new Group(group, this.attributes));
					if (recursive) {
						foreach (var parent in Values(group, this.attributes.GroupAttributes.GroupMemberOfAttribute)) {
							pending.Enqueue(parent);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The members of a group; with recursive, also the members of member groups.
		/// </summary>
		internal IEnumerable<DirectoryObject> GetMembers(string id, bool recursive) {
			var result = new List<DirectoryObject>();
			using (var connection = this.Connect()) {
				var entry = this.Find(connection, DirectoryObjectType.Group, id, null);
				if (entry == null) {
					return result;
				}
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { entry.DistinguishedName };
				var pending = new Queue<string>(Values(entry, this.attributes.GroupAttributes.GroupMemberAttribute));
				while (pending.Count > 0) {
					var dn = pending.Dequeue();
					if (!seen.Add(dn)) {
						continue;
					}
					var group = this.Search(connection, dn, ClassFilter(DirectoryObjectType.Group), SearchScope.Base, null).FirstOrDefault();
					if (group != null) {
						result.Add(new Group(group, this.attributes));
						if (recursive) {
							foreach (var member in Values(group, this.attributes.GroupAttributes.GroupMemberAttribute)) {
								pending.Enqueue(member);
							}
						}
						continue;
					}
					var user = this.Search(connection, dn, ClassFilter(DirectoryObjectType.User), SearchScope.Base, null).FirstOrDefault();
					if (user != null) {
						result.Add(new User(user, this.attributes));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the member to the group, or removes it.
		/// </summary>
		internal bool ModifyMembership(string id, string member, bool add) {
			using (var connection = this.Connect()) {
				var group = this.Find(connection, DirectoryObjectType.Group, id, null);
				var target = this.Find(connection, DirectoryObjectType.User, member, null) ?? this.Find(connection, DirectoryObjectType.Group, member, null);
				if (group == null || target == null) {
					return false;
				}
				try {
					var response = connection.SendRequest(new ModifyRequest(group.DistinguishedName, add ? DirectoryAttributeOperation.Add : DirectoryAttributeOperation.Delete, this.attributes.GroupAttributes.GroupMemberAttribute, target.DistinguishedName));
					return response.ResultCode == ResultCode.Success;
				} catch (DirectoryOperationException e) when (e.Response?.ResultCode == ResultCode.EntryAlreadyExists || e.Response?.ResultCode == ResultCode.UnwillingToPerform) {
					return false;
				} catch (DirectoryException e) {
					throw Translate(e);
				}
			}
		}

		/// <summary>
		/// Sets a user's password; with the old password given, as a change by the user.
		/// </summary>
		internal bool SetPassword(string id, string password, string oldPassword) {
			using (var connection = this.Connect()) {
				var entry = this.Find(connection, DirectoryObjectType.User, id, null);
				if (entry == null) {
					return false;
				}
				var request = new ModifyRequest { DistinguishedName = entry.DistinguishedName };
				if (this.type == DirectoryType.ActiveDirectory) {
					// Active Directory takes the password quoted, in UTF-16.
					if (oldPassword != null) {
						request.Modifications.Add(Modification(@"unicodePwd", DirectoryAttributeOperation.Delete, Encoding.Unicode.GetBytes("\"" + oldPassword + "\"")));
						request.Modifications.Add(Modification(@"unicodePwd", DirectoryAttributeOperation.Add, Encoding.Unicode.GetBytes("\"" + password + "\"")));
					} else {
						request.Modifications.Add(Modification(@"unicodePwd", DirectoryAttributeOperation.Replace, Encoding.Unicode.GetBytes("\"" + password + "\"")));
					}
				} else {
					request.Modifications.Add(Modification(@"userPassword", DirectoryAttributeOperation.Replace, Encoding.UTF8.GetBytes(password)));
				}
				try {
					return connection.SendRequest(request).ResultCode == ResultCode.Success;
				} catch (DirectoryException e) {
					throw Translate(e);
				}
			}
		}

		private static DirectoryAttributeModification Modification(string name, DirectoryAttributeOperation operation, byte[] value) {
			var modification = new DirectoryAttributeModification { Name = name, Operation = operation };
			modification.Add(value);
			return modification;
		}

		/// <summary>
		/// The user's photo, or null.
		/// </summary>
		internal byte[] Photo(string id) {
			if (this.photos != null) {
				lock (this.photos) {
					if (this.photos.TryGetValue(id, out var cached)) {
						return cached;
					}
				}
			}
			var name = this.attributes.UserAttributes.ThumbnailPhotoAttribute;
			byte[] photo = null;
			using (var connection = this.Connect()) {
				var entry = this.Find(connection, DirectoryObjectType.User, id, new[] { name });
				if (entry != null && entry.Attributes.Contains(name)) {
					photo = ((byte[][]) entry.Attributes[name].GetValues(typeof(byte[]))).FirstOrDefault();
				}
			}
			if (this.photos != null) {
				lock (this.photos) {
					this.photos[id] = photo;
				}
			}
			return photo;
		}

		/// <summary>
		/// The containers directly below a DN.
		/// </summary>
		internal IEnumerable<Container> GetContainers(string dn) {
			var name = this.attributes.ExtraAttributes.ContainerNameAttribute;
			var objectClass = this.attributes.UserAttributes.ObjectClassAttribute;
			using (var connection = this.Connect()) {
				return this.Search(connection, dn, @"(|(" + objectClass + @"=organizationalUnit)(" + objectClass + @"=container)(" + objectClass + @"=domain)(" + objectClass + @"=organization))", SearchScope.OneLevel, null)
					.Select(e => new Container(e.DistinguishedName, e.Attributes.Contains(name) ? e.Attributes[name][0].ToString() : null))
					.ToList();
			}
		}
	}
}
