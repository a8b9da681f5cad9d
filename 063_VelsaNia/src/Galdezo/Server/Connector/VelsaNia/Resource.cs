/*
 * Wraps a setup-store package record as a connector resource, exposing its id, name, type, enabled
 * state and logo, and copying its manufacturer, platform, CVE, category, KB, virus scan and source
 * details into the resource's keyed values. The constructor also builds a ResourceVersion from the
 * same record. Create asks the provider for the full server package under the resource id and the
 * given settings, and ResourceVersion.Create maps that package's variables, filters and its
 * distribute, install, launch and uninstall action sets into a PackageVersion. Dependencies and
 * Options query the provider again on each call, keyed by the resource id.
 */
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;
using Galdezo.Server.Connector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using par = Galdezo.API.Server.V2.Common.Package;
using spar = Galdezo.API.SetupStore.V2.Types.Package;

namespace Galdezo.Server.Connector.VelsaNia
{
    public class Resource : Server.Connector.Resource
    {
        /// <summary>
        /// Store record kept for the property getters, so Name, Type, State and Icon read it on
        /// every access.
        /// </summary>
        private spar data;

        private Provider provider;

        private readonly string id;

        public override string ID => id;

        /// <summary>
        /// Calls provider.Logo on every get; nothing is cached here, and Create reads it once more.
        /// </summary>
        public override System.IO.Stream Icon => provider.Logo(data.packageId);

        public override string Name => data.name;

        public override string Type => data.type;

        /// <summary>
        /// The enabled flag maps to only two states, Enabled or Disabled.
        /// </summary>
        public override ResourceState State => data.enabled ? ResourceState.Enabled : ResourceState.Disabled;

        public Resource(Provider provider, spar data)
        {
            this.provider = provider;
            this.data = data;

            // The id is fixed at construction as the string form of packageId; Create,
            // Dependencies and Options all pass it back to the provider.
            this.id = data.packageId.ToString();

#pragma warning disable S1149 // Disable "Synchronized" objects should not be used
            // The null-conditional access stores null for a missing sub-object instead of
            // throwing.
            this["manufacturer"] = data.manufacturer?.name;
            this["platform"] = data.platform?.name;
            this["language"] = data.language?.name;
            this["product"] = data.product?.name;
            this["infoUrl"] = data.infoUrl?.ToString();
            this["releaseNotesUrl"] = data.releaseNotesUrl?.ToString();
            // Each list is stored under its key before it is filled, so "cves", "categories" and
            // "kb" always hold a list, which is empty when the record has none.
            var cves = new List<Dictionary<string, object>>();
            this["cves"] = cves;
            if (data.cve != null)
            {
                foreach (var cve in data.cve)
                {
                    cves.Add(new Dictionary<string, object>
                    {
                        ["id"] = cve.id,
                        ["cveScore2Url"] = cve.cveScore2Url,
                        ["cveScore3Url"] = cve.cveScore3Url,
                        ["cveUrl"] = cve.cveUrl,
                        ["detailsUrl"] = cve.detailsUrl,
                        ["nvdUrl"] = cve.nvdUrl
                    });
                }
            }
            var categories = new List<Dictionary<string, object>>();
            this["categories"] = categories;
            if (data.categories != null)
            {
                foreach (var category in data.categories)
                {
                    categories.Add(new Dictionary<string, object>
                    {
                        ["id"] = category.id,
                        ["name"] = category.name
                    });
                }
            }
            var kbs = new List<Dictionary<string, object>>();
            this["kb"] = kbs;
            if (data.kb != null)
            {
                foreach (var kb in data.kb)
                {
                    kbs.Add(new Dictionary<string, object>
                    {
                        ["id"] = kb.id,
                        ["articleUrl"] = kb.articleUrl
                    });
                }
            }
            // Unlike the lists, "virus_scan" and "source" hold null when the record lacks them.
            this["virus_scan"] = data.virusReport == null ? null : new Dictionary<string, object>
            {
                ["score"] = data.virusReport.score,
                ["total"] = data.virusReport.total,
                ["url"] = data.virusReport.reportUrl
            };
            this["source"] = data.source == null ? null : new Dictionary<string, object>()
            {
                ["md5"] = data.source.md5,
                ["sha256"] = data.source.sha256,
                ["url"] = data.source.source
            };
#pragma warning restore S1149 // Disable "Synchronized" objects should not be used
            // Version id comes from data.version, its name from productVersion.name and its
            // created date from the release date.
            Version = new ResourceVersion(provider, this, data.version.ToString(), data.productVersion.name, data.released);
        }

		/// <summary>
		/// Builds the server-side Package from a fresh provider fetch; Offline is always true and
		/// Web is true only for the Web package type.
		/// </summary>
		public override Package Create(ConnectorContext context, IEnumerable<Setting> settings)
        {
            // A null settings sequence is passed on as a null array rather than an empty one.
            var package = provider.Package(context, ID, settings?.ToArray());
            return new Package(ID, package.name, package.type.ToString())
            {
                Icon = Icon,
                Description = package.description,
                DisplayName = package.displayName,
                Enabled = package.enabled,
                Offline = true,
                Web = package.type == API.Server.V2.PackageType.Web,
                Version = (Version as ResourceVersion).Create(context, package, settings)
            };
        }
    }

    public class ResourceVersion : Server.Connector.ResourceVersion
    {
        private readonly Resource resource;

        private readonly Provider provider;

        private readonly string id;

        private readonly string name;

        private readonly DateTime? created;

        /// <summary>
        /// Stays null; it serves both as ConnectorId and as the connector id of every
        /// PackageVersion built here.
        /// </summary>
        internal static readonly string DefaultConnectorId = null;

        /// <summary>
        /// Matches one line per key among three names, case-insensitively; "FileName: setup.exe"
        /// gives group 1 "FileName" and group 2 "setup.exe".
        /// </summary>
        private static readonly Regex REGEX_MANIFEST1 = new Regex(@"(FileName|InstallParams|Trigger):\s*(.*)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        public override string ID => id;

        public override string ConnectorId => DefaultConnectorId;

        public override string Name => name;

        public override DateTime? Created => created;

        public ResourceVersion(Provider provider, Resource resource, string id, string name, DateTime? created)
        {
            this.provider = provider;
            this.resource = resource;
            this.id = id;
            this.name = name;
            this.created = created;
        }

        /// <summary>
        /// Returns null for null or empty text, the JSON object when the text starts with '{', and
        /// otherwise a dictionary of regex matches with case-insensitive keys. For "filename:
        /// a.msi" followed by a line "Trigger: boot", the result holds "filename" → "a.msi" and
        /// "Trigger" → "boot"; a repeated key keeps its last value, and text with no match gives an
        /// empty dictionary, not null.
        /// </summary>
        private Dictionary<string, object> ParseSettings(string data)
        {
            switch (data)
            {
                case null:
                case "":
                    return null;
            }

            // Only the first character decides the path, so text with leading whitespace before
            // '{' goes to the regex path; JSON that is not an object comes back as null through
            // the as cast.
            if (data[0] == '{')
            {
                return JsonSerializer.FromString(data) as Dictionary<string, object>;
            }

            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in REGEX_MANIFEST1.Matches(data))
            {
                result[match.Groups[1].Value] = match.Groups[2].Value;
            }
            return result;
		}

        /// <summary>
        /// Lazy iterator: each content item becomes an attribute named after it, with a Content
        /// entity and its filename as the only setting.
        /// </summary>
        private IEnumerable<Server.Connector.Attribute> CreateAttributes(IEnumerable<ActionContent> actionContents)
        {
            foreach (var actionContent in actionContents)
            {
                yield return new Server.Connector.Attribute(actionContent.name)
                {
                    Entity = new Content(provider, actionContent),
                    Settings = new Dictionary<string, object>
                    {
                        ["filename"] = actionContent.filename
                    }
                };
            }
        }

        /// <summary>
        /// Content attributes get a Content entity; named entities are built only when the entity
        /// is a dictionary with a non-null "name". In every other case the attribute is still
        /// yielded, with a null entity, and data that is not a dictionary gives null settings.
        /// </summary>
        private IEnumerable<Server.Connector.Attribute> CreateAttributes(IEnumerable<EntityAttribute> entityAttributes)
        {
            foreach (var entityAttribute in entityAttributes)
            {
                Entity entity = null;
                if (entityAttribute.type == API.Server.V2.EntityAttributeType.Content)
                {
                    entity = new Content(provider, entityAttribute);
                }
                else
                    if (entityAttribute.type == API.Server.V2.EntityAttributeType.NamedEntity)
                    {
                        if (entityAttribute.entity is Dictionary<string, object> entity1 &&
                            entity1.TryGetValue("name", out var entityName) &&
                            entityName != null)
                        {
                            entity = new NamedEntity(EntityType.Resource, entityName.ToString());
                        }
                    }

                yield return new Server.Connector.Attribute(entityAttribute.name)
                {
                    Entity = entity,
                    Settings = entityAttribute.data as Dictionary<string, object>
                };
            }
        }

        /// <summary>
        /// A new random GUID becomes the filter id on each call, so ids differ between two Create
        /// calls on the same package.
        /// </summary>
        private Server.Connector.Filter CreateFilter(API.Server.V2.Common.Filter filter)
        {
            var filterId = Guid.NewGuid();
            var result = new Server.Connector.Filter(filterId.ToString(), filter.type)
            {
                Operator = filter.@operator,
                Value = filter.value,
                Settings = ParseSettings(filter.data),
            };
            foreach (var attribute in CreateAttributes(filter.attributes))
            {
                result.Attributes.Add(attribute);
            }
            return result;
        }

        private void SetFilters(Filters parent, API.Server.V2.Common.Filters filters)
        {
            // Or when filters are absent or set to Or; any other operator maps to And.
            parent.Operator = filters == null || filters.@operator == API.Server.V2.FilterSetOperator.Or
                ? Galdezo.Server.Connector.FilterSetOperator.Or
                : Galdezo.Server.Connector.FilterSetOperator.And;
            if (filters?.filterSets != null)
            {
                foreach (var set in filters.filterSets)
                {
                    // A set whose filter list is null is still added, as an empty set with its own
                    // GUID.
                    var packageFilterSet = new Server.Connector.FilterSet(Guid.NewGuid().ToString());
                    if (set.filters != null)
                    {
                        foreach (var filter in set.filters)
                        {
                            packageFilterSet.Filters.Add(CreateFilter(filter));
                        }
                    }
                    parent.Sets.Add(packageFilterSet);
                }
            }
        }

        private Server.Connector.Action CreateAction(API.Server.V2.Common.Action action)
        {
            // Actions keep the server's action id but are always marked enabled.
            var result = new Server.Connector.Action(action.actionId.ToString(), action.name, action.type)
            {
                Context = action.context,
                Enabled = true,
                IgnoreError = action.ignoreError,
                Settings = ParseSettings(action.data)
            };
            // Runs even when action.filters is null, which leaves the action's filters with the Or
            // operator and no sets.
            SetFilters(result.Filters, action.filters);
            // Attributes win over content: content is used only when attributes is null and
            // content is non-empty, so an empty attribute list hides any content.
            if (action.attributes != null)
            {
                foreach (var attribute in CreateAttributes(action.attributes))
                {
                    result.Attributes.Add(attribute);
                }
            }
            else if (action.content != null && action.content.Count > 0)
            {
                foreach (var attribute in CreateAttributes(action.content))
                {
                    result.Attributes.Add(attribute);
                }
            }
            return result;
        }

        private ActionSet CreateActionSet(API.Server.V2.Common.ActionSet actionSet, ActionSetType type)
        {
            // Flags combine by OR: both ignoreError and singleAction give IgnoreError |
            // SingleAction, neither gives None.
            var result = new ActionSet(Guid.NewGuid().ToString())
            {
                Enabled = true,
                Frequency = actionSet.frequency,
                Type = type,
                Name = null,
                Process = (actionSet.ignoreError ? ActionSetProcess.IgnoreError : ActionSetProcess.None)
                    | (actionSet.singleAction ? ActionSetProcess.SingleAction : ActionSetProcess.None)
            };
            if (actionSet.actions != null && actionSet.actions.Count > 0)
            {
                foreach (var action in actionSet.actions)
                {
                    result.Actions.Add(CreateAction(action));
                }
            }
            return result;
        }

        internal PackageVersion Create(ConnectorContext context, API.Server.V2.Common.Package data, IEnumerable<Setting> settings)
        {
            // The version reuses this version's id and name; Description is always null.
            var result = new PackageVersion(ID, DefaultConnectorId)
            {
                Name = Name,
                Description = null
            };
            if (data.variables?.variables != null)
            {
                foreach (var variable in data.variables.variables)
                {
                    result.Variables.Add(variable.Key, variable.Value);
                }
            }
            SetFilters(result.Filters, data.filters);
            // Action sets are added in a fixed order (distribute, install, launch, uninstall), and
            // absent ones are skipped.
            if (data.distribute != null)
            {
                result.ActionSets.Add(CreateActionSet(data.distribute, ActionSetType.Distribute));
            }
            if (data.install != null)
            {
                result.ActionSets.Add(CreateActionSet(data.install, ActionSetType.Install));
            }
            if (data.launch != null)
            {
                result.ActionSets.Add(CreateActionSet(data.launch, ActionSetType.Launch));
            }
            if (data.uninstall != null)
            {
                result.ActionSets.Add(CreateActionSet(data.uninstall, ActionSetType.Uninstall));
            }
            return result;
        }

        public override IEnumerable<Entity> Dependencies(ConnectorContext context)
        {
            // The provider is queried with empty settings only when the result is enumerated, and
            // again on each enumeration.
            var pkg = provider.Package(context, resource.ID, Array.Empty<Setting>());
            foreach (var d in pkg.dependencies)
            {
                yield return new NamedEntity(EntityType.Resource, d.name);
            }
        }

        public override OptionSet Options(ConnectorContext context)
        {
            // Options come straight from the provider for the resource id, with no local
            // processing.
            return provider.Options(context, resource.ID);
        }
    }
}
