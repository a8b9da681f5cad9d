/*
 * Lists the themes visible to one zone by scanning the themes directory, where each top-level
 * folder named by a Guid holds one folder per theme. A static CacheSynchronizer keeps a snapshot
 * keyed by zone id and then theme id, and Synchronize rebuilds it. List reads that snapshot, and
 * Get searches List's output. Instances are shared per zone.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class Themes : EntitySet<string, Theme>
    {
        #region Members

        private readonly Guid parent;

        #endregion

        #region Properties

        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent);

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        #endregion

        #region Constructors

        private Themes(Guid parent)
        {
            this.parent = parent;
        }

        internal static Themes Instance(Guid parent) => Galdezo.Common.Singleton<Guid, Themes>.Instance(parent, x => new Themes(x));

        #endregion

        #region Methods

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action == HttpMethod.Post)
                return false;
            return base.IsAuthorized(environment, action);
        }
        #endregion

        #region Fields
        // Static
        private static readonly CacheSynchronizer<Dictionary<Guid, Dictionary<string, Theme>>> cache = new CacheSynchronizer<Dictionary<Guid, Dictionary<string, Theme>>>(Synchronize);

        private static Dictionary<Guid, Dictionary<string, Theme>> Synchronize(object context, Dictionary<Guid, Dictionary<string, Theme>> cache)
        {
            // Builds a fresh snapshot each time, taking the previous one only so that existing
            // Theme objects can be reused.
            Dictionary<Guid, Dictionary<string, Theme>> result = new Dictionary<Guid, Dictionary<string, Theme>>(cache?.Count ?? 4);
            foreach (string dir in Directory.EnumerateDirectories(Configuration.ThemesPath))
                if (Guid.TryParse(Path.GetFileName(dir), out Guid parent))
                {
					// children holds the previous snapshot's themes for this zone, or null on the
					// first run or for a new zone folder.
					if (cache == null || !cache.TryGetValue(parent, out Dictionary<string, Theme> children))
						children = null;

                    Dictionary<string, Theme> themes = result[parent] = new Dictionary<string, Theme>(8);
                    foreach (string subdir in Directory.EnumerateDirectories(dir))
                    {
						string subname = Path.GetFileName(subdir);
						// Reusing the old Theme keeps its modified time, so Load skips files that
						// have not changed since the last sync.
						if (children == null || !children.TryGetValue(subname, out Theme theme))
							theme = new Theme(parent, subname);
						try
						{
							theme.Load();
						}
						catch
						{
							// A theme whose load throws is left out of this snapshot rather than
							// failing the whole scan.
							continue;
						}

                        themes[theme.ID] = theme;
                    }
                    if (themes.Count > 0)
                        result[parent] = themes;
                }

            return result;
        }
        #endregion

        #region Methods

        public override Theme Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            // This is a linear search with an ordinal, case-sensitive comparison; IDs are stored
            // lowercased, so a mixed-case id matches nothing.
            foreach (Theme theme in List(behavior))
                if (string.Equals(id, theme.ID))
                    return theme;
            return null;
        }

        public override IEnumerable<Theme> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
			Dictionary<Guid, Dictionary<string, Theme>> dic = cache.Value(CacheBehavior.Fresh);

			// The zone's own themes come first, then those filed under Guid.Empty, each filtered
			// by Authorized with the theme list action.
			foreach (Guid key in new Guid[] { parent, Guid.Empty })
				if (dic.TryGetValue(key, out Dictionary<string, Theme> vals))
					foreach (Theme theme in Authorized(context, "theme list", vals.Values))
						yield return theme;
        }
        #endregion
    }
}
