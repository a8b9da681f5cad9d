using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// The agent installers a zone hands out: the files in the "Agents" folder under the server's data path,
    /// read at the start (<see cref="Initialize"/>). An installer's id is derived from its file name, so it stays
    /// the same across starts and servers.
    /// </summary>
    [RestResource]
    public class Agents : EntitySet<Guid, Agent>
    {
        private static Dictionary<Guid, string> files = new Dictionary<Guid, string>();
        private readonly Guid parent;

        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent);

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        private Agents(Guid parent)
        {
            this.parent = parent;
        }

        internal static Agents GetAll(Guid zone) => Galdezo.Common.Singleton<Guid, Agents>.Instance(zone, x => new Agents(x));

        internal static string Folder => Path.Combine(Configuration.DataPath, "Agents");

        /// <summary>
        /// Reads the installers in the agents folder.
        /// </summary>
        public static void Initialize()
        {
            var found = new Dictionary<Guid, string>();
            if (Directory.Exists(Folder))
            {
                foreach (var file in Directory.EnumerateFiles(Folder))
                    found[IdOf(Path.GetFileName(file))] = file;
            }
            files = found;
            LogManager.Write(LogLevel.Info, "{0} agent installer(s) in '{1}'", found.Count, Folder);
        }

        private static Guid IdOf(string fileName)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(fileName.ToLowerInvariant())));
        }

        public override Agent Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            if (!files.TryGetValue(id, out var file))
                return null;

            var agent = new Agent(parent, id, file);
            if (!agent.Authorized(context, "read"))
                throw new RestAccessDeniedException();

            return agent;
        }

        public override IEnumerable<Agent> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            var agents = new List<Agent>(files.Count);
            foreach (var file in files)
                agents.Add(new Agent(parent, file.Key, file.Value));

            return Authorized(context, "read", agents);
        }
    }

    /// <summary>
    /// An agent installer file.
    /// </summary>
    [RestResource]
    public class Agent : Entity<Guid>
    {
        private readonly Guid parent;
        private readonly string path;

        [RestProperty]
        public override Guid ID { get; }

        public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent);

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        [RestProperty(Searchable = true)]
        public string Name => Path.GetFileNameWithoutExtension(path);

        [RestProperty(Name = "filename")]
        public string FileName => Path.GetFileName(path);

        [RestProperty]
        public AgentPlatform Platform => string.Equals(Path.GetExtension(path), ".pkg", StringComparison.OrdinalIgnoreCase) ? AgentPlatform.MacOS : AgentPlatform.Windows;

        [RestProperty]
        public AgentFormat Format => string.Equals(Path.GetExtension(path), ".msi", StringComparison.OrdinalIgnoreCase) ? AgentFormat.WindowsInstaller : AgentFormat.WindowsExecutable;

        [RestProperty(Name = "size")]
        public long Length => File.Exists(path) ? new FileInfo(path).Length : 0L;

        /// <summary>
        /// The content type of the file; null leaves it to the file name.
        /// </summary>
        internal string ContentType => null;

        internal Agent(Guid parent, Guid id, string path)
        {
            this.parent = parent;
            this.path = path;
            ID = id;
        }

        internal Stream GetStream()
        {
            return File.Exists(path) ? File.OpenRead(path) : null;
        }
    }
}
