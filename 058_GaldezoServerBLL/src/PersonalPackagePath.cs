/*
 * Exposes a launch-a-process personal package whose Path, Directory, Parameters and Display values
 * live in the settings of a launch action inside the package's Development snapshot. Getters read
 * those values lazily from the snapshot. Setters only store the value and record the property
 * name. On commit the package itself is saved first. If any property was set, the code finds or
 * creates the snapshot, an enabled Launch action set, a Process action and a Device filter, writes
 * the values into them and publishes the snapshot to Production.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Galdezo.Server.BLL
{
    /// <summary>
    ///     Describes a path (launch action) personal package.
    /// </summary>
    public class PersonalPackagePath : PersonalPackage
    {
        private              string                path;
        private              string                directory;
        private              string                parameters;
        private              ProcessDisplayType    display;
        /// <summary>
        /// Names of properties assigned through their setters. A non-empty set is what makes
        /// InternalCommit touch the snapshot, and membership decides which setting keys take the
        /// field value instead of the stored one.
        /// </summary>
        private readonly     HashSet<string>       changed = new HashSet<string>();
        /// <summary>
        /// New packages start as type Path, not web, offline and enabled; launch settings are only
        /// written by a commit that follows a property assignment.
        /// </summary>
        public PersonalPackagePath() : base(new Package(new Galdezo.Server.DAL.Package // @formatter:off
                           {
                               Type    =                                        DAL.PackageType.Path,
                               Web     =                                                     false,
                               Offline =                                                      true,
                               Enabled =                                                      true
                           }))// @formatter:on
        {
        }
        /// <summary>
        /// Wraps an existing package, whose settings are read from its snapshot on first property
        /// access.
        /// </summary>
        public PersonalPackagePath(Package package) : base(package)
        {
        }
        /// <summary>
        ///     Gets the type of package.
        /// </summary>
        [RestProperty]
        public override PersonalPackageType Type { get { return PersonalPackageType.Path; } }
        /// <summary>
        /// Every getter calls LoadSettings first and no setter does, so once Path has been
        /// assigned, LoadSettings returns at once and the other fields keep their current values.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public string Path // @formatter:off
        {
            get                   { LoadSettings();                                                    return path; }
            set { changed.Add(nameof(Path      ));path = value; }
        }// @formatter:on
        [RestProperty]
        public string Directory // @formatter:off
        {
            get                   { LoadSettings();                                                    return directory; }
            set { changed.Add(nameof(Directory ));directory = value; }
        }// @formatter:on
        [RestProperty]
        public string Parameters // @formatter:off
        {
            get                   { LoadSettings();                                                    return parameters; }
            set { changed.Add(nameof(Parameters));parameters = value; }
        }// @formatter:on
        [RestProperty]
        public ProcessDisplayType Display // @formatter:off
        {
            get                   { LoadSettings();                                                    return display; }
            set { changed.Add(nameof(Display   ));display = value; }
        }// @formatter:on
        private void LoadSettings()
        {
            // A non-null path is the only marker of loaded state; if the snapshot holds no Path
            // value, the scan runs again on each getter call.
            if (path != null) return;
            using (new EnvironmentScope(EnvironmentContext.Current.Elevated))
            {
                // Every action of every action set in the Development snapshot is scanned, so when
                // several carry the same key the last one visited wins; null values leave the
                // field unchanged.
                foreach (ActionSet set in package.Snapshots.Select(PackageEntitlementStage.Development,
                                    CacheBehavior.Valid, CacheAccess.Read).ActionSets.List(CacheBehavior.Valid))
                foreach (Action action in set.Actions.List(CacheBehavior.Default))
                {
                    Dictionary<String, Object> actionsetting = action.Settings; Object temporaryobject;
                    if (actionsetting.TryGetValue(nameof(Path     ), out temporaryobject) && (temporaryobject != null)) { path = temporaryobject.ToString(); }
                    if (actionsetting.TryGetValue(nameof(Directory), out temporaryobject) && (temporaryobject != null)) { directory = temporaryobject.ToString(); }
                    if (actionsetting.TryGetValue(nameof(Parameters), out temporaryobject) && (temporaryobject != null)) { parameters = temporaryobject.ToString(); }
                    // Display is stored as an integer, so its text is parsed and cast back to the
                    // enum, e.g. a stored 2 becomes (ProcessDisplayType)2.
                    if (actionsetting.TryGetValue(nameof(Display   ), out temporaryobject) && (temporaryobject != null)) { display = (ProcessDisplayType)int.Parse(temporaryobject.ToString()); }
                }
            }
        }
        protected override void InternalCommit(EnvironmentContext context)
        {
            // A package in the New state is checked for Create rights, any other for Update; a
            // failed check throws before anything is saved.
            if (!Authorized(context, package.ObjectState == Galdezo.DAL.DataObjectState.New ? AuthorizationOperationType.Create : AuthorizationOperationType.Update)) throw new RestAccessDeniedException();
            using (new EnvironmentScope(EnvironmentContext.Current.Elevated))
            {
                // The package is committed before the early return, so a commit with no property
                // changes still saves the package but neither edits nor publishes the snapshot.
                foreach (Package                  p   in new[] { package })                                p.Commit();
                if     (changed.Count == 0) return;

                CacheBehavior                        b   = CacheBehavior.Bypass;
                PackageSnapshot                      s   = package.Snapshots.Get(PackageEntitlementStage.Development, b, CacheAccess.ReadWrite);
                ActionSet                            a   = null;
                FilterCollectionEntity               x   = null;
                // A missing Development snapshot is created and added, leaving its filter
                // collection unset so one is made further down.
                if     (s == null) package.Snapshots.Add(s = new PackageSnapshot());
                else
                {
                    // Only the first action set that is both enabled and of Launch type is reused;
                    // otherwise a new enabled, always-run, sequential Launch set is added.
                    foreach (ActionSet item in s.ActionSets.List(b))  if(item.Enabled && (item.Type == ActionSetType.Launch)) { a = item; break; }
                    x = s.Filters;
                }
                Action                               i   = null;
                if     (a == null) s.ActionSets.Add(a = new ActionSet { Enabled          = true,       Frequency = ActionSetFrequency.Always, 
                    Process = ActionSetProcess.Sequential, Type     = ActionSetType.Launch});
                else
                {
                    // The first action whose type matches Process, ignoring case, is reused.
                    foreach (Action  item in a.Actions.List(b))   if(string.Equals(item.Type, ActionTypes.Process, StringComparison.OrdinalIgnoreCase)) { i = item; break; }
                }
                // A new action takes all four values from the fields as they stand, so unassigned
                // ones carry whatever LoadSettings found or their defaults.
                if     (i == null) a.Actions.Add(i = new Action                    {Context = Galdezo.Server.Connector.ActionContext.User, Enabled = true, IgnoreErrors = false, 
                            Name = ActionTypes.Process, Type       = ActionTypes.Process,
                            Settings = new Dictionary<String, Object>
                            {
                                { nameof(Path     ), path },
                                { nameof(Directory), directory },
                                { nameof(Parameters), parameters },
                                { nameof(Display   ), (int)display }
                            }});
                else
                {
                    // An existing action keeps stored values for unassigned keys: with only
                    // Parameters set and stored Path a.exe, Directory tools, Display 1, the result
                    // keeps a.exe, tools and 1 and takes the new Parameters.
                    Dictionary<String, Object> actionsetting = i.Settings;
                    // The settings are replaced with a fresh dictionary rather than edited in
                    // place, and the existing action is committed directly, while new actions are
                    // only attached through Add.
                    i.Settings = new Dictionary<String, Object>
                    {
                        { nameof(Path     ), changed.Contains(nameof(Path     )) ? path : actionsetting[nameof(Path     )] },
                        { nameof(Directory), changed.Contains(nameof(Directory)) ? directory : actionsetting[nameof(Directory)] },
                        { nameof(Parameters), changed.Contains(nameof(Parameters)) ? parameters : actionsetting[nameof(Parameters)] },
                        { nameof(Display   ), changed.Contains(nameof(Display   )) ? (int)display : actionsetting[nameof(Display)] }
                    };
                    i.              Commit();
                }
                FilterSet                f = null;
                // The first filter set found is reused whatever it contains, and within it the
                // first Device filter, matched ignoring case.
                if (x == null) x                    = s.Filters    = new FilterCollectionEntity();
                else { foreach (FilterSet item in x.Sets.List(b))  { f                      = item; break; } }
                Filter                   j = null;
                if (f == null) x.Sets.Add(f = new FilterSet());
                else { foreach (Filter   item in f.Filters.List(b))if(string.Equals(item.Type, FilterTypes.Device, StringComparison.OrdinalIgnoreCase)) { j = item; break; } }
                // A new Device filter tests equality with the Offline value and records the
                // current path.
                if     (j == null) f.Filters.Add(j = new Filter // @formatter:off
                {
                    Operator = FilterOperator.Equal,
                    Value    = FilterValues.Offline,
                    Type     = FilterTypes.Device,
                    Settings = new Dictionary<String, Object>
                    {
                        { nameof(Path), path }
                    }
                });// @formatter:on
                else
                {
                    // An existing filter's settings are replaced with Path alone, taking the new
                    // path only if Path was assigned.
                    Dictionary<String, Object> filtersetting = j.Settings;
                    j.Settings = new Dictionary<String, Object>
                    {
                        { nameof(Path), changed.Contains(nameof(Path)) ? path : filtersetting[nameof(Path)]}
                    };
                    j. Commit();
                }
                // Publishing to Production is the last step, after every action and filter edit
                // above.
                s.Publish(PackageEntitlementStage.Production, null, null);
            }

        }
    }
}
