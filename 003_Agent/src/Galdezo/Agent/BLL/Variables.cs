/*
 * Keeps variable sets for the agent: a shared global set, built at startup from environment
 * variables, special folders, agent paths and device inventory data, and a per-entity set loaded
 * from stored records. Stored records keep sensitive values encrypted with the enclosing zone's
 * secret store, while the in-memory set holds them decrypted. ReplaceVariables rewrites the stored
 * records under a lock and then rebuilds the in-memory set. Get, List and Resolve read from the
 * caller's context variables rather than from this instance's set, and check authorization for
 * each variable they return.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Galdezo.API.ServerAgent.V1;
using Galdezo.Agent.Config;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;

using Microsoft.Win32;

namespace Galdezo.Agent.BLL;

public sealed class Variables : EntitySet<string, Variable>
    {
        #region Fields

        /// <summary>
        /// Static, so one global set is shared by every instance; Initialize and Update write to
        /// it.
        /// </summary>
        private static readonly Galdezo.Agent.Shared.VariableSet sets = new();

        private readonly Entity parent;
        private readonly ICollection<Galdezo.Agent.DAL.Variable> data;
        /// <summary>
        /// Guards ReplaceVariables so that two concurrent replacements cannot interleave their
        /// clearing and re-adding of the stored records.
        /// </summary>
        private readonly object @lock = new();
        /// <summary>
        /// Volatile because InitializeVariables swaps in a whole new set, so readers of
        /// GetVariableSet see either the old set or the new one, never a half-built one.
        /// </summary>
        private volatile Galdezo.Agent.Shared.VariableSet values = new();

        #endregion

        public override Entity Parent => parent;

        internal static Galdezo.Agent.Shared.VariableSet GlobalVariables => sets;

        public Variables(Entity parent, ICollection<Galdezo.Agent.DAL.Variable> data)
        {
            this.parent = parent;
            this.data = data;

            // Process variables.
            InitializeVariables(data);
        }

        /// <summary>
        /// Builds one dictionary of global values and passes it to the global set in one call.
        /// Entries that apply to every platform come first, and the later Windows or macOS branches
        /// override some of them.
        /// </summary>
        public static void Initialize()
        {
            // True when the OS architecture is either Arm64 or X64; it decides which environment
            // lookup fills several paired entries below.
            bool arm64 = RuntimeInformation.OSArchitecture == Architecture.Arm64 || RuntimeInformation.OSArchitecture == Architecture.X64;

            // Uses indexer-style initializers, so a repeated key overwrites the earlier entry
            // instead of throwing as Add would.
            Dictionary<string, string> tenant = new()
            {
                [StringDecoder.DecodeString("", 62939)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 60641)),
                [StringDecoder.DecodeString("", 59768)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 61268)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 61800)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 57716)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 57639)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 61798)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 59201)] = Environment.GetFolderPath(Environment.SpecialFolder.Programs, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 60216)] = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 62500)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 62500)),
                [StringDecoder.DecodeString("", 58789)] = arm64 ? (Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 60887))) : (Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 62500))),
                [StringDecoder.DecodeString("", 57420)] = arm64 ? (Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 62500))) : (null),
                [StringDecoder.DecodeString("", 60420)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 59537)),
                [StringDecoder.DecodeString("", 63451)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 63451)),
                [StringDecoder.DecodeString("", 61596)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 61596)),
                [StringDecoder.DecodeString("", 59791)] = arm64 ? (Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 58149))) : (Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 61596))),
                [StringDecoder.DecodeString("", 63338)] = arm64 ? (Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 61596))) : (null),
                [StringDecoder.DecodeString("", 61516)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 61516)),
                [StringDecoder.DecodeString("", 61384)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 61384)),
                [StringDecoder.DecodeString("", 63487)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 63487)),
                [StringDecoder.DecodeString("", 58120)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 58120)),
                [StringDecoder.DecodeString("", 61797)] = Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify),
                [StringDecoder.DecodeString("", 60249)] = Configuration.BasePath,
                [StringDecoder.DecodeString("", 62232)] = Configuration.BinPath,
                [StringDecoder.DecodeString("", 62397)] = Configuration.DataPath
            };

            // Check temp directory.
            if (string.IsNullOrEmpty(tenant[StringDecoder.DecodeString("", 58120)]))
            {
                // Falls back to the runtime's temp path when that environment lookup returned null
                // or an empty string.
                tenant[StringDecoder.DecodeString("", 58120)] = Path.GetTempPath();
            }

            // Asks for fresh inventory data rather than a cached copy, so the name and network
            // values reflect the device's current state.
            Galdezo.API.ServerAgent.V1.Inventory device = Inventory.Get(CacheBehavior.Fresh);

            tenant[StringDecoder.DecodeString("", 57575)] = device.Name;
            // The null-conditional leaves FQDN and IP null when the inventory has no network data.
            tenant[StringDecoder.DecodeString("", 60116)] = device.Network?.FQDN;
            tenant[StringDecoder.DecodeString("", 60120)] = device.Network?.IP;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                tenant[StringDecoder.DecodeString("", 57775)] = Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 57775));
                tenant[StringDecoder.DecodeString("", 58728)] = Path.Combine(Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 57775)), StringDecoder.DecodeString("", 63165));
                tenant[StringDecoder.DecodeString("", 60108)] = arm64 ? (Path.Combine(Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 57775)), StringDecoder.DecodeString("", 58195))) : (Path.Combine(Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 57775)), StringDecoder.DecodeString("", 63165)));
                tenant[StringDecoder.DecodeString("", 61522)] = arm64 ? (Path.Combine(Environment.GetEnvironmentVariable(StringDecoder.DecodeString("", 57775)), StringDecoder.DecodeString("", 63165))) : (null);
                // Replaces the common-desktop path set in the initializer for this key with the
                // profile path read from the registry, or an empty string if that read fails.
                tenant[StringDecoder.DecodeString("", 59768)] = GetWindowsApplicationData();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // On macOS these entries are set to fixed strings instead of the environment
                // lookups made earlier.
                tenant[StringDecoder.DecodeString("", 61596)] = StringDecoder.DecodeString("", 59044);
                tenant[StringDecoder.DecodeString("", 59791)] = StringDecoder.DecodeString("", 59044);
                tenant[StringDecoder.DecodeString("", 63338)] = StringDecoder.DecodeString("", 59044);
                tenant[StringDecoder.DecodeString("", 63451)] = StringDecoder.DecodeString("", 62607);
                tenant[StringDecoder.DecodeString("", 61384)] = StringDecoder.DecodeString("", 62491);
                tenant[StringDecoder.DecodeString("", 63487)] = StringDecoder.DecodeString("", 58357);
                // On macOS this entry takes the device name rather than the environment value read
                // earlier.
                tenant[StringDecoder.DecodeString("", 60420)] = device.Name;
            }

            // Update variables.
            GlobalVariables.Set(tenant);
        }

        /// <summary>
        /// Reads the profile path of the LocalSystem account from the registry's profile list. It
        /// logs a warning and returns an empty string when the key or the value is unavailable.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string GetWindowsApplicationData()
        {
            // Default.
            using RegistryKey path = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-18");

            if (path == null)
            {
                LogManager.Write(LogLevel.Warning, "Could not find registry key or subkey 'Software\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\S-1-5-18'");

                return string.Empty;
            }

            // Default.
            try
            {
                // If the value is missing, GetValue returns null and calling ToString on it
                // throws, so the catch below also covers that case.
                return path.GetValue("ProfileImagePath").ToString();
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Warning, "Failed to get value for path name 'ProfileImagePath'", ex);

                return string.Empty;
            }
        }

        /// <summary>
        /// Hands an outside dictionary straight to the shared global set, the same call that
        /// Initialize ends with.
        /// </summary>
        public static void Update(Dictionary<string, string> variables) => GlobalVariables.Set(variables);

        /// <summary>
        /// Turns stored records into the in-memory set and decrypts sensitive values through the
        /// enclosing zone's secret store. The list is filled completely before it is published, so
        /// readers never see a partial set.
        /// </summary>
        private void InitializeVariables(ICollection<Galdezo.Agent.DAL.Variable> data)
        {
            // Get enclosing scope.
            Zone zone = Find<Zone>();

            // Create local array.
            List<Galdezo.Agent.Shared.Variable> linked = new(data.Count);

            // Add variables.
            foreach (Galdezo.Agent.DAL.Variable id in data)
            {
                // Add variable.
                linked.Add(new(id.ID)
                {
                    Path = id.Path,
                    Value = id.Sensitive ? (zone.SecretStore.Decrypt(id.Value)) : (id.Value),
                    Link = EntityRef.Create(id.Link),
                    Sensitive = id.Sensitive
                });
            }

            // Update atomic reference.
            values = new(linked);
        }

        /// <summary>
        /// Clears the stored records and, when the incoming set is non-null, re-adds each variable
        /// with sensitive values encrypted. It then rebuilds the in-memory set from the same
        /// records. A null argument therefore leaves both the records and the in-memory set empty.
        /// </summary>
        internal void ReplaceVariables(Galdezo.API.ServerAgent.V1.VariableSet variables)
        {
            // InitializeVariables runs inside the lock so that the rebuilt set always matches the
            // records just written.
            lock (@lock)
            {
                // Clear existing set.
                data.Clear();

                // Check whether new variable set is defined.
                if (variables != null)
                {
                    Zone zone = Find<Zone>();

                    // Add variables to list.
                    foreach (Galdezo.API.ServerAgent.V1.Variable id in variables.Variables)
                    {
                        Galdezo.Agent.DAL.Variable snatch = new()
                        {
                            ID = id.ID,
                            Value = id.Sensitive ? (zone.SecretStore.Encrypt(id.Value)) : (id.Value),
                            Link = EntityRef.Create(id.Link),
                            Path = id.Path,
                            Sensitive = id.Sensitive
                        };

                        data.Add(snatch);
                    }
                }

                // Update internal variable content.
                InitializeVariables(data);
            }
        }

        /// <summary>
        /// Refuses one specific action outright, whatever the environment, and leaves every other
        /// action to the base rules.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // Add.
            if (action.Equals(StringDecoder.DecodeString("", 62940)))
            {
                return false;
            }

            return base.IsAuthorized(environment, action);
        }

        #region Methods

        /// <summary>
        /// Looks the variable up in the caller's context, not in this instance's set. An unknown
        /// id, or a context with no variables, returns null, while a found but unauthorized
        /// variable throws.
        /// </summary>
        public override Variable Get(EnvironmentContextToken context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            // Check context.
            if (context.Variables == null || !context.Variables.TryGetValue(id, out string value, false))
            {
                return null;
            }

            // Create variable.
            Variable variable = new(Parent, id, value);

            // Check authorization.
            if (!variable.Authorized(context, StringDecoder.DecodeString("", 62494)))
            {
                // Unlike List, which silently skips unauthorized variables, Get makes the denial
                // visible to the caller.
                throw new RestAccessDeniedException();
            }

            // Success.
            return variable;
        }

        /// <summary>
        /// Lazily yields only the variables the caller is authorized for. Because it is an
        /// iterator, authorization runs as the caller enumerates, not when List is called.
        /// </summary>
        public override IEnumerable<Variable> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            // Iterate variables.
            if (context.Variables != null)
            {
                // Iterates over the dictionary returned by ToDictionary rather than over the set
                // itself.
                foreach (KeyValuePair<string, string> e in context.Variables.ToDictionary())
                {
                    // Create variable.
                    Variable variable = new(Parent, e.Key, e.Value);

                    // Check authorization.
                    if (!variable.Authorized(context, StringDecoder.DecodeString("", 58520)))
                    {
                        continue;
                    }

                    // Define.
                    yield return variable;
                }
            }
        }

        /// <summary>
        /// Exposed as a REST function. When the session is not an environment context, has no
        /// variables, or resolution yields null, the input path is returned unchanged.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public string Resolve(RestRequestContext request, string path)
        {
            // Get context.
            EnvironmentContextToken context = request.Session as EnvironmentContextToken;

            // Return resolve result.
            return context?.Variables?.Resolve(path) ?? path;
        }

        /// <summary>
        /// Returns the current reference, which ReplaceVariables may swap out at any moment.
        /// </summary>
        internal Galdezo.Agent.Shared.VariableSet GetVariableSet() => values;

        #endregion
    }
