/*
 * Adapts a remote package service to the connector's provider model. A single ServiceRoot client,
 * built from config, fetches packages, contents, categories and tags, and a family of overloaded
 * Convert methods maps each API object into the connector's own types. CreatePackage exports one
 * full package with its version, variables, shortcuts, filters and action sets, while GetResource
 * and ListResources return lighter Resource summaries. Two caches are shared across calls: icon
 * bytes keyed by content ID, and Resource objects keyed by package ID, which listing fills as its
 * results are enumerated. ListResources turns query sorts and filters into order-by and filter
 * expression strings that are passed as options to the service's list call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Server.Connector;
using API = Galdezo.API;
using Cache = Galdezo.Cache;
using Connector = Galdezo.Server.Connector;
using Action = Galdezo.Server.Connector.Action;
using Attribute = Galdezo.Server.Connector.Attribute;
using Content = Galdezo.Server.Connector.WeldeVan.Content;

/// <summary>
/// Every key handed to the overrides below is parsed with Guid.Parse, so a key that is not a GUID
/// string throws FormatException before any service call is made.
/// </summary>
internal class WorkspaceConnector : ProviderBase
{
    /// <summary>
    /// Created once in the constructor; every download, export, get and list call in this class
    /// goes through this one client.
    /// </summary>
    private readonly Galdezo.API.Service.V3.ServiceRoot service;

    /// <summary>
    /// Icon bytes keyed by content ID, built with the arguments 4 * 60 * 60 = 14400 and true;
    /// shared by every Convert overload that resolves an Icon, so the same icon used by many
    /// packages, categories or tags is downloaded only once while cached.
    /// </summary>
    private readonly Cache.CacheDictionary<Guid, byte[]> icons = new Cache.CacheDictionary<Guid, byte[]>(4 * 60 * 60, true);
    /// <summary>
    /// Resource summaries keyed by package ID; written by GetResource on a miss and by the listing
    /// Convert for every package the caller enumerates.
    /// </summary>
    private readonly Cache.CacheDictionary<Guid, Resource> resources = new Cache.CacheDictionary<Guid, Resource>(300);

    public WorkspaceConnector(Galdezo.Server.Connector.WeldeVan.Provider provider) : base(provider)
    {
        // The URL, credentials and NTLM flag all come from the provider configuration available
        // through the base class.
        service = new API.Service.V3.ServiceRoot(config.url, config.username, config.password, config.useNtlmAuthentication);
    }

    /// <summary>
    /// Streams raw content bytes for a content ID given as a GUID string.
    /// </summary>
    internal override Stream OpenStream(ConnectorContext context, string key)
    {
        return service.Contents.Download(Guid.Parse(key));
    }

    /// <summary>
    /// Values are mapped one to one by name; any value not listed, including values added to the
    /// API enum later, falls through to Unknown.
    /// </summary>
    private static IdentityType Convert(API.Service.V3.IdentityType type)
    {
        switch (type)
        {
            default:
                return IdentityType.Unknown;
            case API.Service.V3.IdentityType.User:
                return IdentityType.User;
            case API.Service.V3.IdentityType.Device:
                return IdentityType.Device;
            case API.Service.V3.IdentityType.Group:
                return IdentityType.Group;
            case API.Service.V3.IdentityType.DeviceCollection:
                return IdentityType.DeviceCollection;
            case API.Service.V3.IdentityType.Context:
                return IdentityType.Context;
            case API.Service.V3.IdentityType.Unknown:
                return IdentityType.Unknown;
        }
    }

    /// <summary>
    /// Stage is fixed to Production because CreatePackage passes only production-stage entitlements
    /// here. Identity and Icons are dereferenced without checks, so both must be non-null; a null
    /// Events collection leaves an empty list rather than null.
    /// </summary>
    private Entitlement Convert(API.Service.V3.PackageEntitlement entitlement)
    {
        var result = new Entitlement()
        {
            Identity = new Identity()
            {
                ID = entitlement.Identity.ID,
                DisplayName = entitlement.Identity.DisplayName,
                Name = entitlement.Identity.Name,
                Type = Convert(entitlement.Identity.Type)
            },
            Approver = entitlement.Approver,
            Icons = new EntitlementIcons()
            {
                Desktop = entitlement.Icons.Desktop,
                StartMenu = entitlement.Icons.StartMenu,
                Taskbar = entitlement.Icons.Taskbar,
                MacDesktop = entitlement.Icons.MacDesktop
            },
            Publish = entitlement.Publish,
            Stage = PackageStageType.Production,
            Events = new List<EntitlementEvent>()
        };

        if (entitlement.Events != null)
            foreach (var evnt in entitlement.Events)
                result.Events.Add(new EntitlementEvent() { ActionSet = evnt.ActionSet, Type = evnt.Type, Collection = evnt.Collection });

        return result;
    }

    /// <summary>
    /// Only the four entity types handled below are mapped; a null reference or any other type
    /// yields a null Entity, which callers store as is.
    /// </summary>
    private Entity Convert(API.Service.V3.EntityRef entity)
    {
        if (entity == null)
            return null;

        switch (entity.Type)
        {
            case API.Service.V3.EntityType.Package:
            {
                return new NamedEntity(EntityType.Package, entity.ID.ToString(), entity.Name);
            }
            case API.Service.V3.EntityType.Content:
            {
                return new NamedEntity(EntityType.Content, entity.ID.ToString(), entity.Name);
            }
            case API.Service.V3.EntityType.Resource:
            {
                return new NamedEntity(EntityType.Resource, entity.ID.ToString(), entity.Name);
            }
            case API.Service.V3.EntityType.Filter:
            {
                return new NamedEntity(EntityType.Filter, entity.ID.ToString(), entity.Name);
            }
        }

        return null;
    }

    /// <summary>
    /// Yields lazily, one attribute per input item. A Content-typed attribute wraps the attribute
    /// itself in a Content entity, while every other type is resolved through its Reference. The
    /// input must be non-null; callers check before calling.
    /// </summary>
    private IEnumerable<Attribute> Convert(IEnumerable<API.Service.V3.Attribute> attributes)
    {
        foreach (var attribute in attributes)
        {
            var nwAttribute = new Attribute(attribute.ID)
            {
                Entity = attribute.Type == API.Service.V3.EntityType.Content
                    ? (Entity)new Content(provider, attribute)
                    : Convert(attribute.Reference)
            };

            nwAttribute.Settings = attribute.Settings;

            yield return nwAttribute;
        }
    }

    /// <summary>
    /// A User context becomes Device when the filter type is in supportedFilterContext, compared
    /// case-insensitively, so type "os.version" with User context maps to Device while a type
    /// outside that set stays User. Every other context is cast by numeric value, so both enums
    /// must keep matching values. The Settings cast throws InvalidCastException if the API object
    /// is not a Dictionary&lt;string, object&gt;.
    /// </summary>
    private Filter Convert(API.Service.V3.Filter filter)
    {
        var result = new Filter(filter.ID.ToString(), filter.Type)
        {
            Operator = filter.Operator,
            Settings = (Dictionary<string, object>)filter.Settings,
            Context = filter.Context == API.Service.V3.FilterContext.User ?
                supportedFilterContext.Contains(filter.Type) ? FilterContext.Device : FilterContext.User
                 : (FilterContext)filter.Context,
            Value = filter.Value,
        };

        if (filter.Attributes != null)
            foreach (var nwAttribute in Convert(filter.Attributes))
                result.Attributes.Add(nwAttribute);

        return result;
    }


    private FilterSet Convert(API.Service.V3.FilterSet filterSet)
    {
        var result = new FilterSet(filterSet.ID.ToString());

        if (filterSet.Filters != null)
            foreach (var filter in filterSet.Filters)
                result.Filters.Add(Convert(filter));

        return result;
    }

    /// <summary>
    /// Fills an existing Filters object instead of returning a new one, because Action, ActionSet
    /// and PackageVersion each already own their Filters instance.
    /// </summary>
    private void Convert(Connector.Filters target, API.Service.V3.EntityFilter filters)
    {
        target.Operator = filters.Operator;

        if (filters.Sets != null)
            foreach (var filterSet in filters.Sets)
                target.Sets.Add(Convert(filterSet));
    }

    /// <summary>
    /// The Settings cast has the same Dictionary&lt;string, object&gt; requirement as in the filter
    /// conversion; filters and attributes are appended only when the API supplies them.
    /// </summary>
    private Action Convert(API.Service.V3.Action action)
    {
        var result = new Action(action.ID.ToString(), action.Name, action.Type)
        {
            Context = action.Context,
            Enabled = action.Enabled,
            IgnoreError = action.IgnoreErrors,
            Settings = (Dictionary<string, object>)action.Settings
        };

        if (action.Filters != null)
            Convert(result.Filters, action.Filters);

        if (action.Attributes != null)
            foreach (var nwAttribute in Convert(action.Attributes))
                result.Attributes.Add(nwAttribute);

        return result;
    }

    /// <summary>
    /// Each nested action is converted in order, with its own filters and attributes, so the action
    /// set keeps the API's ordering.
    /// </summary>
    private ActionSet Convert(API.Service.V3.ActionSet actionSet)
    {
        var result = new ActionSet(actionSet.ID.ToString())
        {
            Name = actionSet.Name,
            Collection = actionSet.Collection,
            Enabled = actionSet.Enabled,
            Frequency = actionSet.Frequency,
            Process = actionSet.Process,
            Type = actionSet.Type
        };

        if (actionSet.Actions != null)
            foreach (var action in actionSet.Actions)
                result.Actions.Add(Convert(action));

        if (actionSet.Filters != null)
            Convert(result.Filters, actionSet.Filters);

        return result;
    }

    /// <summary>
    /// The icon goes through the cached download, so a failed download leaves Icon null instead of
    /// failing the whole category.
    /// </summary>
    private Connector.Category Convert(API.Service.V3.Category category)
    {
        return new Connector.Category(category.ID.ToString())
        {
            Name = category.Name,
            Icon = Convert(category.Icon),
            Color = category.Color,
            Description = category.Description
        };
    }

    private Connector.Tag Convert(API.Service.V3.Tag tag)
    {
        return new Connector.Tag(tag.ID.ToString())
        {
            Name = tag.Name,
            Icon = Convert(tag.Icon),
            Color = tag.Color,
            Description = tag.Description
        };
    }

    /// <summary>
    /// Exports the package by GUID and returns null when it has no version, since the version
    /// carries the variables, shortcuts, filters and action sets below.
    /// </summary>
    internal override Package CreatePackage(ConnectorContext context, string key)
    {
        var package = service.Packages.Export(Guid.Parse(key));

        var version = package.Version;
        if (version == null)
            return null;

        var result = new Package(package.ID.ToString(), package.Name, package.Type)
        {
            Excerpt = package.Excerpt,
            Description = package.Description,
            Notes = package.Notes,
            Website = package.Website,
            DisplayName = package.DisplayName,
            Enabled = package.Enabled,
            Offline = package.Offline,
            Web = package.Web,
            Icon = Convert(package.Icon),
            Priority = package.Priority,
            AutoLaunchable = package.AutoLaunchable,
            Featured = package.Featured,
            Version = new PackageVersion(version.ID.ToString(), null)
            {
                Name = version.Name,
                Description = version.Description
            }
        };

        // Media items without content are skipped entirely rather than added with a null Content.
        if (package.Media != null)
            foreach (var media in package.Media)
                if (media.Content != null)
                    result.Media.Add(new PackageMedia(media.ID.ToString(), media.Type)
                    {
                        Name = media.Name,
                        Description = media.Description,
                        Url = media.Url,
                        Content = new Content(provider, media.Content)
                    });

        // Only production-stage entitlements are kept, which is why the entitlement Convert
        // hard-codes Production.
        if (package.Entitlements != null)
            foreach (var entitlement in package.Entitlements)
                if (entitlement.Stage == API.Service.V3.PackageSnapshotType.Production)
                    result.Entitlements.Add(Convert(entitlement));

        // Only Static and Dynamic variables are copied. Each one goes into Variables as a raw
        // value and into Variables2 as a Variable carrying the Sensitive flag. Static is mapped
        // explicitly and the other type is cast by numeric value, so the Dynamic values of the two
        // enums must match.
        if (version.Variables != null)
            foreach (var variable in version.Variables)
                if (variable.Type == API.Service.V3.VariableType.Static || variable.Type == API.Service.V3.VariableType.Dynamic)
                {
                    result.Version.Variables.Add(variable.ID, variable.Value);
                    result.Version.Variables2.Add(variable.ID, new Variable(variable.ID, variable.Type == API.Service.V3.VariableType.Static ? VariableType.Static : (VariableType)variable.Type)
                    {
                        Sensitive = variable.Sensitive,
                        Value = variable.Value
                    });
                }

        if (version.Shortcuts != null)
            foreach (var shortcut in version.Shortcuts)
                result.Version.Shortcuts.Add(shortcut.ID, new PackageShortcut(shortcut.ID)
                {
                    Description = shortcut.Description,
                    Enabled = shortcut.Enabled,
                    Name = shortcut.Name,
                    Icon = Convert(shortcut.Icon)
                });

        if (package.Categories != null)
            foreach (var category in package.Categories)
                result.Categories.Add(Convert(category));

        if (package.Tags != null)
            foreach (var tag in package.Tags)
                result.Tags.Add(Convert(tag));

        if (version.Filters != null)
            Convert(result.Version.Filters, version.Filters);

        if (version.ActionSets != null)
            foreach (var actionSet in version.ActionSets)
                result.Version.ActionSets.Add(Convert(actionSet));

        return result;
    }

    /// <summary>
    /// On a cache miss, GetOrAdd runs the factory to download the content fully into memory. Any
    /// exception during download or copy is swallowed and yields null, so a broken icon never fails
    /// the conversion that needs it.
    /// </summary>
    private byte[] Convert(API.Service.V3.Content icon)
    {
        if (icon == null)
            return null;

        return icons.GetOrAdd(icon.ID, () =>
        {
            try
            {
                using (var content = service.Contents.Download(icon.ID))
                using (var buffer = new MemoryStream(262144)) // 256KB is a safe bet
                {
                    content.CopyTo(buffer);
                    buffer.Position = 0;
                    return buffer.ToArray();
                }
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Builds the catalog summary used by GetResource and ListResources. package.Version and its
    /// Dependencies are dereferenced without checks, so both must be present, unlike in
    /// CreatePackage, which returns null when the version is missing.
    /// </summary>
    private Resource Convert(API.Service.V3.Package package)
    {
        var result = new Resource(package.ID.ToString())
        {
            Icon = Convert(package.Icon),
            Name = package.Name,
            Type = package.Type
        };
        result.Version = new ResourceVersion(package.Version.ID.ToString())
        {
            Created = package.Version.CreatedAt,
            Name = package.Version.Name
        };
        result.Catalog = new ResourceCatalog()
        {
            Featured = package.Featured,
            Description = package.Description,
            Excerpt = package.Excerpt,
            DisplayName = package.DisplayName,
            Website = package.Website
        };

        if (package.Categories != null)
            foreach (var category in package.Categories)
                result.Catalog.Categories.Add(Convert(category));

        if (package.Tags != null)
            foreach (var tag in package.Tags)
                result.Catalog.Tags.Add(Convert(tag));

        // Dependency types are cast by numeric value, so the API and connector EntityType enums
        // must keep matching values.
        foreach (var entityRef in package.Version.Dependencies)
            result.Version.Dependencies.Add(new NamedEntity((EntityType)entityRef.Type, entityRef.ID.ToString(), entityRef.Name));

        return result;
    }

    /// <summary>
    /// Served from the resource cache when present. Otherwise the package is fetched, converted and
    /// stored under the ID the service returns; a null package returns null and caches nothing.
    /// </summary>
    internal override Resource GetResource(ConnectorContext context, string key)
    {
        var id = Guid.Parse(key);

        if (resources.TryGetValue(id, out Resource result))
            return result;

        var package = service.Packages.Get(id);
        if (package == null)
            return null;

        resources[package.ID] = result = Convert(package);
        return result;
    }

    /// <summary>
    /// Lazy: each package is converted and cached only as the caller enumerates, so a partly read
    /// list caches only the items already read.
    /// </summary>
    private IEnumerable<Resource> Convert(ConnectorContext context, IEnumerable<API.Service.V3.Package> result)
    {
        foreach (var package in result)
            yield return resources[package.ID] = Convert(package); // just cache some already.
    }

    /// <summary>
    /// Filter types that are evaluated on the device; a User-context filter of one of these types
    /// is converted to Device context.
    /// </summary>
    private static readonly HashSet<string> supportedFilterContext = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Architecture",
        "OS.Version",
        "OS.Build",
        "Device.IP",
        "Device.Proxy",
        "Device.Hostname",
        "Device.ActiveDirectory.OrganizationalUnit",
        "Device.ActiveDirectory.OrganizationalUnit.Name",
        "Device.ActiveDirectory.Site",
        "Device.ActiveDirectory.Site.Name",
        "Device.ActiveDirectory.Group",
        "Device.ActiveDirectory.Group.Name",
        "Device.Platform.Identifier",
        "Device.Platform.Identifier.Name",
        "Device.Platform.Group",
        "Device.Platform.Group.Name",
        "Device.Tag",
        "Device.Tag.Name",
    };

    /// <summary>
    /// Maps a query property to a service field name. DisplayName becomes content.DisplayName;
    /// Version returns null, so it is dropped from both sorting and filtering; any other name
    /// passes through only if IsFieldName accepts it.
    /// </summary>
    private string Convert(string fieldName)
    {
        switch (fieldName)
        {
            case "DisplayName": return "content.DisplayName";
            case "Version": return null;
        }
        return IsFieldName(fieldName) ? fieldName : null;
    }

    /// <summary>
    /// Accepts only letters, digits, underscore and dot, so names such as "Name desc" or "a'b" are
    /// rejected and never reach the expression strings; empty or null is rejected too.
    /// </summary>
    private static bool IsFieldName(string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName))
            return false;

        foreach (var c in fieldName)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
                return false;

        return true;
    }

    /// <summary>
    /// Joins sorts with commas and skips properties that map to null. For example, [Name ascending,
    /// Version descending, Created descending] gives "Name,Created DESC"; if no sort maps, the
    /// result is empty and ListResources omits OrderBy.
    /// </summary>
    private string Convert(IList<QuerySort> sorts)
    {
        var order = new System.Text.StringBuilder();

        foreach (var sort in sorts)
        {
            var fieldName = Convert(sort.Property);
            if (fieldName == null)
                continue;

            if (order.Length > 0)
                order.Append(',');
            order.Append(fieldName);

            if (sort.Direction == QuerySortDirection.Descending)
                order.Append(" DESC");
        }

        return order.ToString();
    }

    /// <summary>
    /// Doubles single quotes so a value cannot end its quoted literal: O'Neil becomes O''Neil. A
    /// null value returns null, which string.Concat treats as empty, so Equal on a null value
    /// yields Name=''.
    /// </summary>
    private static string Escape(object value)
    {
        return value?.ToString().Replace("'", "''");
    }

    /// <summary>
    /// Every operator quotes the escaped value as a string literal. For example, Contains on Name
    /// with "O'Neil" gives Name LIKE '%O''Neil%', and StartsWith with "ab" gives
    /// STARTSWITH(Name,'ab'). Unmappable properties and unlisted operators return null.
    /// </summary>
    private string Convert(QueryFilter filter)
    {
        string fieldName = Convert(filter.Property);
        if (fieldName == null)
            return null;

        switch (filter.Operator)
        {
            case QueryFilterOperator.Equal: return string.Concat(fieldName, "='", Escape(filter.Value), "'");
            case QueryFilterOperator.NotEqual: return string.Concat(fieldName, "<>'", Escape(filter.Value), "'");
            case QueryFilterOperator.GreaterThan: return string.Concat(fieldName, ">'", Escape(filter.Value), "'");
            case QueryFilterOperator.GreaterThanOrEqual: return string.Concat(fieldName, ">='", Escape(filter.Value), "'");
            case QueryFilterOperator.LessThan: return string.Concat(fieldName, "<'", Escape(filter.Value), "'");
            case QueryFilterOperator.LessThanOrEqual: return string.Concat(fieldName, "<='", Escape(filter.Value), "'");
            case QueryFilterOperator.Contains: return string.Concat(fieldName, " LIKE '%", Escape(filter.Value), "%'");
            case QueryFilterOperator.NotContains: return string.Concat("NOT ", fieldName, " LIKE '%", Escape(filter.Value), "%'");
            case QueryFilterOperator.StartsWith: return string.Concat("STARTSWITH(", fieldName, ",'", Escape(filter.Value), "')");
            case QueryFilterOperator.EndsWith: return string.Concat("ENDSWITH(", fieldName, ",'", Escape(filter.Value), "')");
        }
        return null;
    }

    /// <summary>
    /// Recursively joins the filters with AND or OR per the group's logic and wraps nested groups
    /// in parentheses. For example, And over [Name = "x", Or over [Type = "a", Type = "b"]] gives
    /// Name='x' AND (Type='a' OR Type='b').
    /// </summary>
    private string Convert(QueryFilters filters)
    {
        var result = new System.Text.StringBuilder();

        foreach (var filter in filters.Filters)
        {
            if (result.Length > 0)
                result.Append(filters.Logic == QueryFilterLogic.And ? " AND " : " OR ");

            if (filter is QueryFilters subFilters)
            {
                result.Append('(');
                result.Append(Convert(subFilters));
                result.Append(')');
            }
            else if (filter is QueryFilter simpleFilter)
                result.Append(Convert(simpleFilter));
            else
                result.Append("1=1 /* invalid filter */");
        }

        return result.ToString();
    }

    /// <summary>
    /// totalCount is assigned when service.Packages.List returns, before the lazy conversion is
    /// enumerated, so it is available as soon as this method returns.
    /// </summary>
    internal override IEnumerable<Resource> ListResources(ConnectorContext context, int offset, int count, QueryFilters filters, IEnumerable<string> freeText, IList<QuerySort> sort, out int totalCount)
    {
        string order = sort == null ? null : Convert(sort);
        string filter = filters == null ? null : Convert(filters);

        var options = new Dictionary<string, object>
        {
            { "Skip", offset },
            { "Take", count },
        };

        // Joins free-text parts with spaces and quotes any part containing a space, so ["foo",
        // "bar baz"] becomes foo 'bar baz'; if every part is empty, no Query option is sent.
        if (freeText != null)
        {
            var search = new System.Text.StringBuilder();

            foreach (var part in freeText)
            {
                if (search.Length > 0)
                    search.Append(' ');

                if (part.IndexOf(' ') != -1)
                {
                    search.Append('\'');
                    search.Append(part);
                    search.Append('\'');
                }
                else
                    search.Append(part);
            }

            if (search.Length > 0)
                options.Add("Query", search.ToString());
        }

        if (!string.IsNullOrWhiteSpace(order))
            options.Add("OrderBy", order);

        // The filter always limits results to packages with a device or userdevice tag category;
        // any caller filter is ANDed inside that EXISTS clause.
        if (!string.IsNullOrWhiteSpace(filter))
            options.Add("Filter", "EXISTS(TagCategories WHERE type IN ('device', 'userdevice') AND(" + filter + "))");
        else
            options.Add("Filter", "EXISTS(TagCategories WHERE type IN ('device', 'userdevice')" + ")");

        return Convert(context, service.Packages.List(out totalCount, options));
    }

    /// <summary>
    /// Lazy like the other enumerations: categories are listed when enumeration starts, and each
    /// icon is fetched through the cache as its item is yielded. The total count is discarded.
    /// </summary>
    internal override IEnumerable<Category> LoadCategories(ConnectorContext context)
    {
        foreach (var category in service.Categories.List(out int count))
            yield return new Connector.Category(category.ID.ToString())
            {
                Name = category.Name,
                Icon = Convert(category.Icon),
                Color = category.Color,
                Description = category.Description,
            };
    }

    /// <summary>
    /// Mirrors LoadCategories for tags, including the cached icon lookup and the discarded count.
    /// </summary>
    internal override IEnumerable<Tag> LoadTags(ConnectorContext context)
    {
        foreach (var tag in service.Tags.List(out int count))
            yield return new Connector.Tag(tag.ID.ToString())
            {
                Name = tag.Name,
                Icon = Convert(tag.Icon),
                Color = tag.Color,
                Description = tag.Description,
            };
    }
}
