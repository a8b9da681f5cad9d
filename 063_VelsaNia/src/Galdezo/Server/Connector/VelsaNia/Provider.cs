/*
 * Connects the server to a remote setup store over HTTP, where it lists, fetches, checks updates
 * for and submits packages and reads per-package option sets. Every JSON call goes through the
 * context-aware Request, which obtains an admin access token on first use, retries once when the
 * store reports the token expired, and turns transport errors into faults. The Process methods
 * convert store data objects into the connector's Resource, PackageVersion, ActionSet, Action and
 * Filter model. Fetched resources are cached per provider instance, and icon bytes in a cache
 * shared by every instance. Initialize must run first, because List reads the stored config and
 * storeUri may be replaced there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Json;
using Galdezo.API.SetupStore.V2;
using FaultException = Galdezo.API.SetupStore.V2.FaultException;
using Types = Galdezo.API.SetupStore.V2.Types;
using EntityAttributeType = Galdezo.API.SetupStore.V2.Types.EntityAttributeType;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.WebServer;

namespace Galdezo.Server.Connector.VelsaNia
{
	using Package = Galdezo.API.SetupStore.V2.Package;

	public class Provider : ConnectorPull<Provider.Config>
	{
		/// <summary>
		/// Connector settings read from JSON. Only members marked JsonProperty are bound, because
		/// of the opt-in serialization mode.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class Config
		{
			/// <summary>
			/// Sent unchanged as the languages restriction of every List request.
			/// </summary>
			[JsonProperty]
			public List<int> languages;

			/// <summary>
			/// Sent unchanged as the platforms restriction of every List request.
			/// </summary>
			[JsonProperty]
			public List<int> platforms;

			[JsonProperty]
			public List<string> shortcutKinds = new List<string> { "" };

			[JsonProperty]
			public bool filters;

			[JsonProperty]
			public bool shortcuts;

			[JsonProperty]
			public bool uninstall;

			[JsonProperty]
			public string tempDir;

			[JsonProperty]
			public string tempLogDir;

			[JsonProperty]
			public string portableAppsDir;

			/// <summary>
			/// Sent unchanged as the types restriction of every List request.
			/// </summary>
			[JsonProperty]
			public List<string> types;

			/// <summary>
			/// When set and not blank, Initialize parses it into storeUri, which replaces the
			/// built-in default. A malformed value makes the Uri constructor throw during
			/// initialization.
			/// </summary>
			[JsonProperty]
			public string storeUrl;
		}

		/// <summary>
		/// Sent as connectorVersion with every store request. The assembly version is sent
		/// separately as productVersion.
		/// </summary>
		private const int _version = 4200;

		/// <summary>
		/// Matches one key = "value" pair per line, since Multiline makes ^ and $ work per line.
		/// For example, the line `path = "C:\\x"` gives key `path` and raw value `C:\\x`, and
		/// backslash escapes are kept as written. Quoted values with no characters do not match,
		/// and lines that do not match are skipped.
		/// </summary>
		private static readonly Regex _settingsParser = new Regex(@"^\s*([^=]+?)\s*=\s*""((?:[^""\\]|\\.)+)""\s*$", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Per-instance cache of converted resources keyed by package id. Get, List and Updates
		/// read it or fill it.
		/// </summary>
		private readonly CacheDictionary<Guid, Resource> _cacheFetch = new CacheDictionary<Guid, Resource>(300);

		/// <summary>
		/// Static, so icon bytes are shared by all Provider instances. It is keyed by content id or
		/// icon id.
		/// </summary>
		private static readonly CacheDictionary<Guid, byte[]> _cacheImage = new CacheDictionary<Guid, byte[]>(14400, extendLife: true);

		/// <summary>
		/// Maps query operators to the tokens the store's list filter expects. Any operator missing
		/// here makes List throw.
		/// </summary>
		private static readonly Dictionary<QueryFilterOperator, string> _operators = new Dictionary<QueryFilterOperator, string>
		{
			{
				QueryFilterOperator.Equal,
				"eq"
			},
			{
				QueryFilterOperator.NotEqual,
				"ne"
			},
			{
				QueryFilterOperator.Contains,
				"like"
			},
			{
				QueryFilterOperator.NotContains,
				"nlike"
			},
			{
				QueryFilterOperator.GreaterThan,
				"greater"
			},
			{
				QueryFilterOperator.GreaterThanOrEqual,
				"greater-eq"
			},
			{
				QueryFilterOperator.LessThan,
				"less"
			},
			{
				QueryFilterOperator.LessThanOrEqual,
				"less-eq"
			},
			{
				QueryFilterOperator.StartsWith,
				"prefix"
			},
			{
				QueryFilterOperator.EndsWith,
				"suffix"
			}
		};

		private static readonly Guid _adminToken = Guid.Empty;

		/// <summary>
		/// Assembly version of this connector, sent as productVersion next to the numeric _version.
		/// </summary>
		private readonly Version connectorVersion = typeof(Provider).Assembly.GetName().Version;

		private Uri storeUri = new Uri("http://localhost:7081/api/setup-store/1");

		private Config config;

		/// <summary>
		/// Admin JWT. It is created on first use by the context-aware Request and replaced whenever
		/// the store reports it expired. The raw request, OpenDownloadStream and
		/// ExecuteSubmitPackage read it as it stands.
		/// </summary>
		private string _adminAccessToken;

		public override bool UseQuery => true;

		public override FeatureFlags Features => FeatureFlags.IsPull | FeatureFlags.NotifySync;

		internal Uri StoreUri => storeUri;

		protected override void Initialize(Config config)
		{
			this.config = config;
			// A blank or missing storeUrl keeps the built-in default store address.
			if (!string.IsNullOrWhiteSpace(config.storeUrl))
			{
				storeUri = new Uri(config.storeUrl);
			}
		}

		/// <summary>
		/// Low-level JSON POST without token handling. The path is resolved against storeUri and
		/// timeout is given in seconds, so 100 becomes 100000 ms. The response is deserialized as T
		/// and then viewed as ResponseBase. A fault in the body becomes a FaultException, and a
		/// body that is not a ResponseBase fails the `is T` check and throws a WebException.
		/// </summary>
		private T Request<T>(string path, object request, int timeout) where T: class
		{
			var r = (HttpWebRequest)WebRequest.Create(new Uri(storeUri, path).ToString());
			r.Method = "POST";
			r.Headers["Authorization"] = $"JWT {_adminAccessToken}";
			r.Accept = "application/json";
			r.ContentType = "application/json";
			r.AutomaticDecompression = DecompressionMethods.GZip;
			r.Timeout = timeout * 1000;
			// A null request sends an empty body with an explicit zero length rather than a
			// serialized null.
			if (request != null)
			{
				JsonSerializer.ToStream(request, r.GetRequestStream());
			}
			else
			{
				r.ContentLength = 0;
			}
			var hr = (HttpWebResponse)r.GetResponse();
			// HttpWebRequest already throws for error statuses, so this catches other non-200
			// success codes such as 204.
			if (hr.StatusCode != HttpStatusCode.OK)
			{
				throw new WebException($"Request failed, status not ok: {hr.StatusCode}", null, WebExceptionStatus.UnknownError, hr);
			}
			using (var rs = hr.GetResponseStream())
			{
				var rr = JsonSerializer.FromStream<T>(rs) as ResponseBase;
				if (rr?.fault != null)
				{
					throw new FaultException(rr.fault.code, rr.fault.message);
				}
				if (rr is T o)
				{
					return o;
				}
				throw new WebException("Request failed, unexpected type: " + typeof(T).FullName, null, WebExceptionStatus.UnknownError, hr);
			}
		}

		/// <summary>
		/// Entry point for all JSON calls. It creates the admin token on first use and, on an
		/// AccessTokenExpired fault, refreshes the token and retries exactly once. A second expiry
		/// becomes InternalError, and a WebException from the first attempt becomes a Communication
		/// fault that carries the full exception text.
		/// </summary>
		private T Request<T>(ConnectorContext context, string path, object request, int timeout = 100) where T: class
		{
			if (_adminAccessToken == null)
			{
				// 3600 is passed as the token lifetime argument of CreateAccessToken.
				_adminAccessToken = context.CreateAccessToken(_adminToken, 3600);
			}
			try
			{
				return Request<T>(path, request, timeout);
			}
			catch (FaultException ex)
			{
				if (ex.Code == FaultCode.AccessTokenExpired)
				{
					// For whatever reason the cached access token may have expired. We'll retrieve a new one and try again

					_adminAccessToken = context.CreateAccessToken(_adminToken, 3600);

					try
					{
						return Request<T>(path, request, timeout);
					}
					catch (FaultException fe2)
					{
						if (fe2.Code == FaultCode.AccessTokenExpired)
						{
							// Still a problem. Possibly access control issue. We'll change fault to internal error

							throw new FaultException(FaultCode.InternalError, "Access token creation problem");
						}
						throw;
					}
				}
				else
				{
					throw;
				}
			}
			catch (WebException ex)
			{
				// Convert to fault, probably communication error

				throw new FaultException(FaultCode.Communication, ex.ToString());
			}
		}

		/// <summary>
		/// Opens a GET stream and returns the live response stream, so the caller owns it and must
		/// dispose it. With auth set it sends the current admin token but never creates one.
		/// </summary>
		internal Stream OpenDownloadStream(Uri url, bool auth = false)
		{
			var r = (HttpWebRequest)WebRequest.Create(url);
			r.Method = "GET";
			if (auth)
			{
				r.Headers["Authorization"] = $"JWT {_adminAccessToken}";
			}
			r.AutomaticDecompression = DecompressionMethods.GZip;

			var hr = (HttpWebResponse)r.GetResponse();
			if (hr.StatusCode == HttpStatusCode.OK || hr.StatusCode == HttpStatusCode.NoContent)
			{
				return hr.GetResponseStream();
			}
			throw new WebException($"Stream request failed, status not ok: {hr.StatusCode}", null, WebExceptionStatus.UnknownError, hr);
		}

		private string ToNvmPath(string property)
		{
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (property.Equals("", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			return property.Replace('/', '.');
		}

		/// <summary>
		/// Returns null for null or empty data. Text starting with '{' is parsed as JSON and yields
		/// null unless it deserializes to a dictionary. Anything else is read as key = "value"
		/// lines into a case-insensitive dictionary, where a later duplicate key overwrites an
		/// earlier one.
		/// </summary>
		private Dictionary<string, object> ProcessSettings(string data)
		{
			if (data == null)
			{
				return null;
			}

			if (data.Length == 0)
			{
				return null;
			}

			if (data[0] == '{')
			{
				return JsonSerializer.FromString(data) as Dictionary<string, object>;
			}

			var settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			foreach (Match m in _settingsParser.Matches(data))
			{
				settings[m.Groups[1].Value] = m.Groups[2].Value;
			}
			return settings;
		}

		/// <summary>
		/// Lazily turns legacy action content into attributes whose settings carry the target file
		/// name under "destination".
		/// </summary>
		private IEnumerable<Attribute> ProcessContent(IEnumerable<Types.ActionContent> content)
		{
			foreach (var c in content)
			{
				yield return new Attribute(c.name)
				{
					Entity = new Content(this, c),
					Settings = new Dictionary<string, object> { { "destination", c.filename } }
				};
			}
		}

		/// <summary>
		/// Lazily converts entity attributes. Content attributes become Content entities, and
		/// references that carry a non-null "name" become package NamedEntities using the link as
		/// id. Every other attribute is still yielded, with a null Entity, so no input item is
		/// dropped.
		/// </summary>
		private IEnumerable<Attribute> ProcessEntityAttributes(IEnumerable<Types.EntityAttribute> attributes)
		{
			foreach (var a in attributes)
			{
				Entity entity = null;

				if (a.type == EntityAttributeType.Content)
				{
					entity = new Content(this, a);
				}
				else if (a.type == EntityAttributeType.Ref && a.entity != null && a.entity.TryGetValue("name", out var name) && name != null)
				{
					entity = new NamedEntity(EntityType.Package, a.link?.ToString(), name.ToString());
				}

				yield return new Attribute(a.name)
				{
					Entity = entity,
					Settings = a.data,
				};
			}
		}

		/// <summary>
		/// Each converted filter gets a fresh random id, so ids differ between conversions of the
		/// same store filter.
		/// </summary>
		private Filter ProcessFilter(Types.Filter filter)
		{
			var id = Guid.NewGuid();

			var item = new Filter(id.ToString(), filter.type)
			{
				Operator = filter.@operator,
				Value = filter.value,
				Context = filter.context,
				Settings = ProcessSettings(filter.data)
			};

			if (filter.attributes != null)
			{
				foreach (var a in ProcessEntityAttributes(filter.attributes))
				{
					item.Attributes.Add(a);
				}
			}

			return item;
		}

		private void ProcessFilters(Filters collection, Types.Filters filters)
		{
			// Only a store Sum operator, or missing filters, gives Or. Every other store operator
			// gives And.
			collection.Operator = filters != null && filters.@operator != Types.FilterSetOperator.Sum ? FilterSetOperator.And : FilterSetOperator.Or;
			if (filters?.filterSets != null)
			{
				foreach (var fs in filters.filterSets)
				{
					var set = new FilterSet(Guid.NewGuid().ToString());

					if (fs.filters != null)
					{
						foreach (var f in fs.filters)
						{
							set.Filters.Add(ProcessFilter(f));
						}
					}

					collection.Sets.Add(set);
				}
			}
		}

		/// <summary>
		/// Explicit attributes take priority. Legacy content is converted only when the attributes
		/// list is null, so an empty but non-null attribute list suppresses content.
		/// </summary>
		private Galdezo.Server.Connector.Action ProcessAction(Types.Action action)
		{
			var item = new Galdezo.Server.Connector.Action(action.actionId.ToString(), action.name, action.type)
			{
				Context = action.context,
				Enabled = true,
				IgnoreError = action.ignoreError,
				Settings = ProcessSettings(action.data),
			};
			ProcessFilters(item.Filters, action.filters);
			if (action.attributes != null)
			{
				foreach (var a in ProcessEntityAttributes(action.attributes))
				{
					item.Attributes.Add(a);
				}
			}
			else if (action.content != null && action.content.Count > 0)
			{
				foreach (var a in ProcessContent(action.content))
				{
					item.Attributes.Add(a);
				}
			}

			return item;
		}

		/// <summary>
		/// Maps store set types onto connector types. CustomUpdate and UpdateOnly both collapse to
		/// Install, and CustomReinstall becomes Repair. Any other type returns null before any
		/// conversion happens.
		/// </summary>
		private ActionSet ProcessActionSet(Types.ActionSet actionSet)
		{
			ActionSetType actionSetType;

			switch (actionSet.type)
			{
				case Types.ActionSetType.Install:
					actionSetType = ActionSetType.Install;
					break;
				case Types.ActionSetType.CustomReinstall:
					actionSetType = ActionSetType.Repair;
					break;
				case Types.ActionSetType.CustomUpdate:
					actionSetType = ActionSetType.Install;
					break;
				case Types.ActionSetType.UpdateOnly:
					actionSetType = ActionSetType.Install;
					break;
				case Types.ActionSetType.Custom:
					actionSetType = ActionSetType.ConfigurationMoment;
					break;
				default:
					return null;
			}
			return ProcessActionSet(actionSet, actionSetType);
		}

		private ActionSet ProcessActionSet(Types.ActionSet actionSet, ActionSetType type)
		{
			var item = new ActionSet(Guid.NewGuid().ToString())
			{
				Enabled = true,
				Frequency = actionSet.frequency,
				Type = type,
				Name = actionSet.name,
				Collection = actionSet.collection,
				Process = (actionSet.ignoreError ? ActionSetProcess.SequentialIgnoreError : ActionSetProcess.Sequential) | (actionSet.singleAction ? ActionSetProcess.StopAtFirstEffectiveAction : ActionSetProcess.Sequential),
			};

			ProcessFilters(item.Filters, actionSet.filters);

			if (actionSet.actions != null && actionSet.actions.Count > 0)
			{
				foreach (var a in actionSet.actions)
				{
					item.Actions.Add(ProcessAction(a));
				}
			}

			return item;
		}

		/// <summary>
		/// Builds a package version from a store package. Each variable fills both variable
		/// collections, the second as a non-sensitive static Variable. Shortcut icons are loaded
		/// through the image cache, and filters and action sets are converted in store order.
		/// </summary>
		private PackageVersion ProcessPackage(Types.Package package)
		{
			var item = new PackageVersion(package.versionId.ToString(), null)
			{
				Name = package.version,
				Description = null,
			};
			if (package.variables?.variables != null)
			{
				foreach (var v in package.variables.variables)
				{
					item.Variables.Add(v.Key, v.Value);
					item.Variables2.Add(v.Key, new Galdezo.Server.Connector.Variable(v.Key, VariableType.Static)
					{
						Sensitive = false,
						Value = v.Value
					});
				}
			}
			if (package.shortcuts?.Count > 0)
			{
				foreach (var s in package.shortcuts)
				{
					item.Shortcuts.Add(s.id, new PackageShortcut(s.id)
					{
						Name = s.name,
						Description = s.description,
						Enabled = s.enabled,
						Icon = ProcessContent(s.iconContent, s.icon),
					});
				}
			}
			ProcessFilters(item.Filters, package.filters);
			foreach (var s in package.actionSets)
			{
				item.ActionSets.Add(ProcessActionSet(s));
			}
			return item;
		}

		/// <summary>
		/// Returns icon bytes, or null when neither content nor icon id is given. The cache key is
		/// the content id when content is present and otherwise the icon id. On a cache miss,
		/// embedded content is streamed through Content, or the icon is downloaded from the store's
		/// frontend content endpoint with auth. Any failure is logged as a warning and returns
		/// null.
		/// </summary>
		private byte[] ProcessContent(Types.Content content = null, Guid? icon = null)
		{
			if (content == null && !icon.HasValue)
			{
				return null;
			}

			var result = _cacheImage.GetOrAdd(content?.contentId ?? icon.Value, () => {
				try
				{
					using (var cs = content != null ? new Content(this, content).OpenStream() : icon.HasValue ? this.OpenDownloadStream(new Uri(storeUri, "/api/setup-store/frontend/v2/content/" + icon.Value.ToString()), true) : null)
					{
						if (cs == null)
						{
							return null;
						}
						// The 256 KB value is only the buffer's starting capacity. The
						// MemoryStream grows as the icon is copied into it.
						using (var ms = new MemoryStream(256 * 1024))
						{
							cs.CopyTo(ms);
							ms.Position = 0;
							return ms.ToArray();
						}
					}
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Warning, "", ex);
					return null;
				}
			});
			return result;
		}

		/// <summary>
		/// Flattens package details into a Resource. Scalar metadata goes into Properties, and the
		/// cve, kb and superseded-by keys are always set, as empty lists when the store sends none.
		/// Every resource produced here replaces any earlier copy in _cacheFetch when Get, List or
		/// Updates store it.
		/// </summary>
		private Resource ProcessResource(Types.PackageDetails details)
		{
			var result = new Resource(details.packageId.ToString())
			{
				Icon = ProcessContent(icon: details.icon, content: details.iconContent),
				Name = details.name,
				Type = details.type
			};

			result.State = details.enabled ? ResourceState.Enabled : ResourceState.Disabled;
			result.Version = new ResourceVersion(details.version.ToString())
			{
				Created = details.released,
				Name = details.productVersion.name
			};
			result.Catalog = new ResourceCatalog
			{
				Featured = details.featured,
				Description = details.description,
				Excerpt = details.excerpt,
				DisplayName = null,
				Website = details.infoUrl?.ToString()
			};
			result.Properties["manufacturer"] = details.manufacturer?.name;
			result.Properties["platform"] = details.platform?.name;
			result.Properties["language"] = details.language?.name;
			result.Properties["product"] = details.product?.name;
			result.Properties["infoUrl"] = details.infoUrl?.ToString();
			result.Properties["releaseNotesUrl"] = details.releaseNotesUrl?.ToString();
			result.Properties["source"] = details.source == null ? null : new Dictionary<string, object>
						{
							{ "md5", details.source.md5 },
							{ "sha256", details.source.sha256 },
							{ "source", details.source.source }
						};
			result.Properties["virus-report"] = details.virusReport == null ? null : new Dictionary<string, object>
						{
							{ "score", details.virusReport.score },
							{ "total", details.virusReport.total },
							{ "url", details.virusReport.reportUrl }
						};
			if (details.dependencies != null)
			{
				foreach (var d in details.dependencies)
				{
					result.Version.Dependencies.Add(new NamedEntity((EntityType)d.type, d.id.ToString(), d.name));
				}
			}
			var _cve = new List<Dictionary<string, object>>();
			result.Properties["cve"] = _cve;
			if (details.cve != null)
			{
				foreach (var d in details.cve)
				{
					_cve.Add(new Dictionary<string, object>
					{
						{ "id", d.id },
						{ "cvss2Url", d.cveScore2Url },
						{ "cvss3Url", d.cveScore3Url },
						{ "cveUrl", d.cveUrl },
						{ "detailsUrl", d.detailsUrl },
						{ "nvdUrl", d.nvdUrl }
					});
				}
			}
			if (details.categories != null)
			{
				foreach (var d in details.categories)
				{
					result.Catalog.Categories.Add(new Category(d.id.ToString()) { Name = d.name });
				}
			}
			var _kbs = new List<Dictionary<string, object>>();
			result.Properties["kb"] = _kbs;
			if (details.kb != null)
			{
				foreach (var d in details.kb)
				{
					_kbs.Add(new Dictionary<string, object>
					{
						{ "id", d.id },
						{ "url", d.articleUrl }
					});
				}
			}
			var _supersededBy = new List<Dictionary<string, object>>();
			result.Properties["superseded-by"] = _supersededBy;
			// i drives the ordering of superseding packages. For example, with two entries the
			// first gets latest=true and rank 0, and the second gets latest=false and rank 1. This
			// is because `i == 0` is evaluated before the post-increment in the same initializer.
			var i = 0;
			if (details.supersededBy != null)
			{
				foreach (var d in details.supersededBy)
				{
					_supersededBy.Add(new Dictionary<string, object>
					{
						{ "id", d.id },
						{ "name", d.name },
						{ "latest", i == 0 },
						{ "rank", i++ }
					});
				}
			}

			return result;
		}

		/// <summary>
		/// Asks the store for the option definitions of one package, with a 600-second timeout. The
		/// id must be a GUID or Guid.Parse throws. The method returns null when the response has no
		/// id or no settings. Settings whose type text does not parse, case-insensitively, as an
		/// OptionType are skipped.
		/// </summary>
		public override OptionSet Options(ConnectorContext context, string id)
		{
			var response = Request<Package.SettingsResponse>(context, "/api/setup-store/admin/v2/connector/package/settings", new Package.SettingsRequest
			{
				connectorVersion = _version,
				productVersion = connectorVersion,
				packageId = Guid.Parse(id)
			}, 600);
			if (response.id == null || response.settings == null || response.settings.Count == 0)
			{
				return null;
			}
			var os = new OptionSet(0);
			foreach (var o in response.settings)
			{
				if (Enum.TryParse(o.type, true, out OptionType type))
				{
					os.Options.Add(new Option(o.id, type)
					{
						Checkable = o.checkable,
						Checked = o.@checked,
						Description = o.description,
						Name = o.name,
						Tab = o.tab,
						Value = o.value,
						Validate = o.validate,
						ValidateError = o.validateError,
						ReadOnly = o.readOnly,
						Placeholder = null,
						Items = o.items
					});
				}
			}
			return os;
		}

		/// <summary>
		/// A cached resource is returned without contacting the store. A missing entry returns null
		/// and caches nothing, so the next call asks the store again.
		/// </summary>
		public override Resource Get(ConnectorContext context, string id)
		{
			var gid = Guid.Parse(id);
			if (_cacheFetch.TryGetValue(gid, out var cached))
			{
				return cached;
			}
			var response = Request<Package.GetResponse>(context, "/api/setup-store/admin/v2/connector/package/get", new Package.GetRequest
			{
				connectorVersion = _version,
				productVersion = connectorVersion,
				packageId = gid
			});
			if (response.entry == null)
			{
				return null;
			}

			return _cacheFetch[gid] = ProcessResource(response.entry);
		}

		/// <summary>
		/// Lazy, so each resource enters _cacheFetch only when the caller enumerates it.
		/// </summary>
		private IEnumerable<Resource> ProcessResourceList(ConnectorContext context, IEnumerable<Types.PackageDetails> details)
		{
			foreach (var p in details)
			{
				yield return _cacheFetch[p.packageId] = ProcessResource(p);
			}
		}

		/// <summary>
		/// Joins search words with spaces and quotes any word that contains a space. For example,
		/// ["foo", "bar baz"] becomes "foo 'bar baz'", and null gives an empty string.
		/// </summary>
		private string EncodeSearch(IEnumerable<string> words)
		{
			var str = new StringBuilder();

			if (words != null)
			{
				foreach (var word in words)
				{
					if (str.Length > 0)
					{
						str.Append(' ');
					}
					if (word.IndexOf(' ') != -1)
					{
						str.Append('\'');
						str.Append(word);
						str.Append('\'');
					}
					else
					{
						str.Append(word);
					}
				}
			}

			return str.ToString();
		}

		/// <summary>
		/// Translates the query into a store list request. More than one sort key, a filter that is
		/// not a QueryFilter, or an operator missing from _operators all throw
		/// InvalidOperationException. And logic maps to "set" and everything else to "aggregate".
		/// </summary>
		public override ResultSet List(ConnectorContext context, int skip, int top, QueryFilters filters, IEnumerable<string> search, IList<QuerySort> sorting)
		{
			List.Filters f = null;
			List.Sort s = null;
			if (sorting != null && sorting.Count > 1)
			{
				throw new InvalidOperationException();
			}
			if (sorting != null && sorting.Count == 1)
			{
				s = new List.Sort
				{
					id = ToNvmPath(sorting[0].Property),
					dir = sorting[0].Direction == QuerySortDirection.Ascending ? "asc" : "desc"
				};
			}
			if (filters != null)
			{
				f = new List.Filters
				{
					logic = filters.Logic == QueryFilterLogic.And ? "set" : "aggregate"
				};
				foreach (var filter in filters.Filters)
				{
					if (!(filter is QueryFilter qf))
					{
						throw new InvalidOperationException($"Unexpected filter structure");
					}

					if (!_operators.TryGetValue(qf.Operator, out var @operator))
					{
						throw new InvalidOperationException($"Unsupported filter type: {qf.Operator}");
					}

					f.filters.Add(new List.Filter
					{
						id = ToNvmPath(qf.Property),
						@operator = @operator,
						value = qf.Value != null && qf.Value.StartsWith("@@") && qf.Value.EndsWith("@@") ? qf.Value.Substring(1, qf.Value.Length - 2) : qf.Value
					});
				}
				// A filter object with no entries is dropped entirely, so the store receives no
				// filter.
				if (f.filters.Count == 0)
				{
					f = null;
				}
			}
			var response = Request<Package.ListResponse>(context, "/api/setup-store/admin/v2/connector/package/list", new Package.ListRequest
			{
				connectorVersion = _version,
				productVersion = connectorVersion,
				skip = skip,
				take = top,
				filters = f,
				sort = s,
				languages = config.languages,
				platforms = config.platforms,
				search = EncodeSearch(search),
				types = config.types
			});
			// Entries are converted lazily as the ResultSet enumerates them, and count is the
			// store's total rather than the page size.
			return new ResultSet(response.count, ProcessResourceList(context, response.entries));
		}

		/// <summary>
		/// An iterator, so nothing is requested until the result is enumerated, and packages is
		/// enumerated twice. Only packages whose version id and resource id both parse as GUIDs are
		/// sent. The store's answers are paged into a dictionary, and a ResourceSync is yielded
		/// only when the returned version id differs case-insensitively from the one installed.
		/// </summary>
		public override IEnumerable<ResourceSync> Updates(ConnectorContext context, IEnumerable<PackageSync> packages, SynchronizeFlags flags = SynchronizeFlags.Updated)
		{
			var req = new Package.UpdatesRequest
			{
				connectorVersion = _version,
				productVersion = connectorVersion,
				packages = new List<Package.UpdatesRequestEntry>()
			};

			foreach (var ss in packages)
			{
				if (Guid.TryParse(ss.Version?.ID, out var versionId) && Guid.TryParse(ss.ResourceID, out var packageId))
				{
					req.packages.Add(new Package.UpdatesRequestEntry
					{
						packageId = packageId,
						version = versionId
					});
				}
			}

			var updates = new Dictionary<Guid, Resource>();
			// At most 50 pages are fetched. Each page advances skip by the entries received and
			// stops once skip reaches the reported total.
			for (var i = 50; i > 0; i--)
			{
				var response = Request<Package.UpdatesResponse>(context, "/api/setup-store/admin/v2/connector/package/updates", req, 100);
				foreach (var p in response.entries)
				{
					updates[p.packageId] = ProcessResource(p);
				}
				req.skip += response.entries.Count;
				if (req.skip >= response.count)
				{
					break;
				}
			}

			foreach (var ss in packages)
			{
				if (!Guid.TryParse(ss.Version?.ID, out var versionId) || !Guid.TryParse(ss.ResourceID, out var packageId))
				{
					continue;
				}
				if (!updates.TryGetValue(packageId, out var o))
				{
					continue;
				}
				if (string.Equals(o.Version.ID, ss.Version?.ID, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				yield return new ResourceSync(ss.ID, ResourceSyncType.Updated, o);
			}
		}

		/// <summary>
		/// Streams a multipart PUT with chunked transfer and write buffering turned off, so large
		/// files are not held in memory. The timeout is 8 hours, which is 28800000 ms. The first
		/// part is the JSON submit request and the optional second part is the file. A non-200
		/// status returns null, and an AccessTokenExpired fault refreshes the token and reruns the
		/// whole upload.
		/// </summary>
		private async Task<string> ExecuteSubmitPackage(ConnectorContext context, string title, string requestorName, string requestorMail, string version, string comments, string downloadLink, string infoLink, Galdezo.Server.Connector.Content content)
		{
			try
			{
				var r = (HttpWebRequest)WebRequest.Create(new Uri(storeUri, "/api/setup-store/admin/v2/connector/package/submit"));
				r.SendChunked = true;
				r.Timeout = 8 * 60 * 60 * 1000;
				r.AllowWriteStreamBuffering = false;
				r.Method = "PUT";
				r.Headers["Authorization"] = $"JWT {_adminAccessToken}";
				r.Accept = "application/json";
				var g = Guid.NewGuid();
				var gid = g.ToString();
				r.ContentType = $"multipart/form-data; boundary=\"{gid}\"";
				r.AutomaticDecompression = DecompressionMethods.GZip;
				using (var multipart = new MultipartEncoder(gid, r.GetRequestStream()))
				{
					multipart.Headers.Add("Content-Transfer-Encoding", "7bit");
					// leaveOpen is true, so disposing the writer flushes the JSON part without
					// closing the multipart stream that the file part still needs.
					using (var writer = new StreamWriter(multipart, Encoding.UTF8, 64 * 1024, true))
					{
						await JsonSerializer.ToStreamAsync(new Package.SubmitRequest
						{
							connectorVersion = _version,
							productVersion = connectorVersion,
							title = title,
							version = version,
							requestorName = requestorName,
							requestorMail = requestorMail,
							comments = comments,
							downloadLink = downloadLink,
							infoLink = infoLink
						}, writer).ConfigureAwait(false);
					}
					if (content != null)
					{
						await multipart.NextAsync().ConfigureAwait(false);
						multipart.Headers.Add("Content-Disposition", $"form-data; filename=\"{content.Filename}\"");
						multipart.Headers.Add("Content-Transfer-Encoding", "binary");
						using (var cs = content.GetStream(context))
						{
							await cs.CopyToAsync(multipart).ConfigureAwait(false);
						}
					}
				}
				// The response is read only after the multipart encoder is disposed, so the
				// request body is complete before the response is awaited.
				var hr = (HttpWebResponse)r.GetResponse();
				if (hr.StatusCode != HttpStatusCode.OK)
				{
					return null;
				}
				using (var rs = hr.GetResponseStream())
				{
					var rr = await JsonSerializer.FromStreamAsync<Package.SubmitResponse>(rs).ConfigureAwait(false);
					if (rr.fault != null)
					{
						throw new FaultException(rr.fault.code, rr.fault.message);
					}
					return rr.message;
				}
			}
			catch (FaultException ex)
			{
				if (ex.Code == FaultCode.AccessTokenExpired)
				{
					// For whatever reason the cached access token may have expired. We'll retrieve a new one and try again

					_adminAccessToken = context.CreateAccessToken(_adminToken, 3600);
					try
					{
						return await ExecuteSubmitPackage(context, title, requestorName, requestorMail, version, comments, downloadLink, infoLink, content).ConfigureAwait(false);
					}
					catch (FaultException ex2)
					{
						if (ex2.Code == FaultCode.AccessTokenExpired)
						{
							// Still a problem. Possibly access control issue. We'll change fault to internal error

							throw new FaultException(FaultCode.InternalError, "Access token retrieval problem");
						}
						throw;
					}
				}
				throw;
			}
			catch (WebException ex)
			{
				// Convert to fault, probably communication error

				throw new FaultException(FaultCode.Communication, ex.ToString());
			}
		}

		/// <summary>
		/// Handles only "submit-package", matched case-insensitively, and passes every other action
		/// to the base class. Each parameter is optional and becomes null when absent. Only the
		/// first supplied content is uploaded.
		/// </summary>
		public override object Execute(ConnectorContext context, string action, Dictionary<string, object> parameters, System.Collections.Generic.ICollection<Galdezo.Server.Connector.Content> contents)
		{
			switch (action?.ToLower())
			{
				case "submit-package":

					parameters.TryGetValue("title", out var titleObj);
					var title = titleObj?.ToString();

					parameters.TryGetValue("requestorMail", out var requestorMailObj);
					var requestorMail = requestorMailObj?.ToString();

					parameters.TryGetValue("requestorName", out var requestorNameObj);
					var requestorName = requestorNameObj?.ToString();

					parameters.TryGetValue("version", out var versionObj);
					var version = versionObj?.ToString();

					parameters.TryGetValue("comments", out var commentsObj);
					var comments = commentsObj?.ToString();

					parameters.TryGetValue("downloadLink", out var downloadLinkObj);
					var downloadLink = downloadLinkObj?.ToString();

					parameters.TryGetValue("infoLink", out var infoLinkObj);
					var infoLink = infoLinkObj?.ToString();

					var content = contents != null ? contents.FirstOrDefault() : null;

					// Blocks the calling thread until the async upload finishes, because Execute
					// is synchronous.
					return ExecuteSubmitPackage(context, title, requestorMail, requestorName, version, comments, downloadLink, infoLink, content).GetAwaiter().GetResult();
			}
			return base.Execute(context, action, parameters, contents);
		}
	}
}
