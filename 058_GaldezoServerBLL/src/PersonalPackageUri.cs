/*
 * Exposes a browser-launch personal package whose URI and Browser values live in the settings of a
 * launch action in the package's Development snapshot. Getters load them lazily, and setters store
 * the value and record the property name. A commit saves the package and then finds or creates the
 * snapshot, an enabled Launch action set and a Browser action. It writes the values into that
 * action and publishes to Production, with no filter step.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Galdezo.Server.BLL
{
    /// <summary>
    ///     Describes a uri personal package.
    /// </summary>
    public class PersonalPackageUri : PersonalPackage
    {
        private Uri                  uri;
        private BrowserType          browser;
        /// <summary>
        /// Names of assigned properties; an empty set ends the commit after the package save, and
        /// membership picks which keys take the new value.
        /// </summary>
        private readonly HashSet<string>       changed = new HashSet<String>();
        /// <summary>
        /// New packages start as type Uri, web, offline and enabled.
        /// </summary>
        public PersonalPackageUri() : base(new Package(new DAL.Package
        {
            Type = DAL.PackageType.Uri, Web = true, Offline = true, Enabled = true
        }))
        { }
        public PersonalPackageUri(Package package) : base(package)
        {
        }
        /// <summary>
        ///     Gets the type of package.
        /// </summary>
        [RestProperty]
        public override PersonalPackageType Type => PersonalPackageType.Uri;
        [RestProperty(Required = true, Nullable = false)] public Uri URI     // @formatter:off
        {
            get                     {                         LoadSettings(); return uri; }
            // A file scheme, in any letter case, is rejected with a bad-request error before the
            // change is recorded; a null value passes the check and is stored.
            set { if(value?.Scheme?.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase) == true) throw new RestBadRequestException("URI cannot reference a file:// scheme");
                  changed.Add(nameof(URI    )); uri =   value; }  // @formatter:on
        }
        [RestProperty] public BrowserType Browser { get { LoadSettings(); return browser; }
                    set {   changed.Add(nameof(Browser));   browser = value; } }

        private void LoadSettings()
        {
            // A non-null uri marks the settings as loaded, so assigning URI before any read means
            // Browser is never loaded.
            if (uri != null) return;
            using (new EnvironmentScope(EnvironmentContext.Current.Elevated))
            {
                foreach (ActionSet set in package.Snapshots.Select(PackageEntitlementStage.Development,
                                    CacheBehavior.Valid, CacheAccess.Read).ActionSets.List(CacheBehavior.Valid))
                    foreach (Action action in set.Actions.List(CacheBehavior.Default))
                    {
                        Dictionary<String, Object> actionsetting = action.Settings; Object temporaryobject;
                        // Stored values are rebuilt from their text: URI through the Uri
                        // constructor, Browser through int.Parse and an enum cast; the last action
                        // holding a key wins.
                        if (actionsetting.TryGetValue(nameof(URI    ), out temporaryobject) && (temporaryobject !=  null)) { uri = new Uri(temporaryobject.ToString()); }
                        if (actionsetting.TryGetValue(nameof(Browser), out temporaryobject) && (temporaryobject !=  null)) { browser = (BrowserType)int.Parse(temporaryobject.ToString()); }
                    }
            }
        }

        protected override void InternalCommit(EnvironmentContext context)
        {
            // New packages need Create rights, others Update; a failed check throws before the
            // package is saved.
            if (!Authorized(context, package.ObjectState == Galdezo.DAL.DataObjectState.New ? AuthorizationOperationType.Create : AuthorizationOperationType.Update)) throw new RestAccessDeniedException();
            using (new EnvironmentScope(EnvironmentContext.Current.Elevated))
            {
                foreach (Package                  p   in new[] { package })                                p.Commit();
                // With no assigned property only the package is saved, and the snapshot is neither
                // edited nor published.
                if     (changed.Count == 0) return;

                CacheBehavior                     b   = CacheBehavior.Bypass;
                ActionSet                         a   = null;
                PackageSnapshot                   s   = package.Snapshots.Get(PackageEntitlementStage.Development, b, CacheAccess.ReadWrite);
                Action                            l   = null;
                // A fresh snapshot has nothing to search, so it always gets a new Launch set;
                // otherwise the first enabled Launch set is reused.
                if     (s == null) package.Snapshots.Add(s = new PackageSnapshot());
                else                foreach (ActionSet     item in s.ActionSets.List(b))    if(item.Enabled && (item.Type == ActionSetType.Launch))   { a = item; break; }
                if     (a == null) s.ActionSets.Add(a = new ActionSet { Enabled = true, Frequency = ActionSetFrequency.Always,
                    Process = ActionSetProcess.Sequential, Type = ActionSetType.Launch});
                else                foreach (Action        item in a.Actions.List(b))       if(string.Equals(item.Type, ActionTypes.Browser, StringComparison.OrdinalIgnoreCase)) { l = item; break; }
                // A new Browser action takes both fields as they stand, with Browser cast to int
                // to match the parsing in LoadSettings.
                if     (l == null) a.Actions.Add(l = new Action                    {Context  = Galdezo.Server.Connector.ActionContext.User, Enabled = true, IgnoreErrors = false, 
                            Name = ActionTypes.Browser, Type       = ActionTypes.Browser,
                            Settings = new Dictionary<String, Object>
                            {
                                { nameof(URI    ), uri },
                                { nameof(Browser), (int)browser }
                            }});
                else
                {
                    // For an existing action unassigned keys keep their stored value; with only
                    // Browser set to 1, URI stays as stored and Browser becomes 1.
                    Dictionary<String, Object> actionsetting = l.Settings;
                    l.Settings = new Dictionary<String, Object>
                    {
                        { nameof(URI    ), changed.Contains(nameof(URI    )) ? uri          : actionsetting[nameof(URI    )] },
                        { nameof(Browser), changed.Contains(nameof(Browser)) ? (int)browser       : actionsetting[nameof(Browser)] }
                    };
                    // The brace ends the else branch, so publishing to Production runs whether the
                    // action was created or updated.
                    l.Commit(); }                s.Publish(PackageEntitlementStage.Production, null, null);
            }
        }
    }
}
