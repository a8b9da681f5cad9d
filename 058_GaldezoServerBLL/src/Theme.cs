/*
 * Describes one theme loaded from a theme.json file under the themes path, nested by zone id and
 * then theme directory. Load rereads the file only when its last write time changes, and turns
 * each listed stylesheet into a URL under /theme/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Common;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class Theme : Entity<string>
    {
        #region Members

        private Guid parent;
        private readonly string path;
        private DateTime modified = DateTime.MinValue;


        [RestProperty]
        public override string ID { get; }

        [RestProperty(Searchable = true)]
        public string Name { get; private set; }

        [RestProperty]
        public IEnumerable<string> Stylesheets { get; private set; }
        
        #endregion

        #region Properties

        public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent);

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        internal Guid ParentID { get { return parent; } }
        #endregion

        #region Constructors

        internal Theme(Guid parent, string id)
        {
            this.parent = parent;
            // ID is lowercased, while the file path below keeps the directory name as given.
            ID = id.ToLower();
            path = Path.Combine(Configuration.ThemesPath, parent.ToString(), id, "theme.json");
        }
        #endregion

        #region Methods

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals(HttpMethod.Get) || action.Equals(HttpMethod.Options))
                return false;
            return base.IsAuthorized(environment, action);
        }

        internal void Load()
        {
            DateTime time = File.GetLastWriteTimeUtc(path);
            // modified starts at DateTime.MinValue so the first Load reads the file. It is only
            // updated after a successful parse, so a file that fails is read again on the next
            // call.
            if (time != modified)
            {
                // A missing or unreadable file throws here, leaving Name and Stylesheets
                // unchanged.
                ThemeConfig config = JsonSerializer.FromString<ThemeConfig>(File.ReadAllText(path));
                List<string> stylesheets = new List<string>();
                if (config.stylesheets != null)
                    foreach (string stylesheet in config.stylesheets)
                        stylesheets.Add("/theme/" + ParentID.ToString() + "/" + ID + "/" + stylesheet);
                Name = config.name;
                Stylesheets = stylesheets;
                modified = time;
            }
        }
        #endregion

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class ThemeConfig
        {
            [JsonProperty]
            internal string name;

            [JsonProperty]
            internal string[] stylesheets;
        }
    }
}
