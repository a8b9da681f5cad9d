/*
 * Wraps a set of Configuration Manager client assemblies, loaded by reflection from a toolkit
 * folder, so that callers can connect to a site server and build, save and file application
 * objects without a compile-time reference to those libraries. A shared cache resolves each
 * toolkit folder into a ConnectorTypes once. The SCCM constructor uses that cache, builds the
 * content and provider objects and reads a connection GUID. Most other methods then build objects
 * through Activator.CreateInstance or reflected static fields, which callers combine into
 * expressions, rules and settings. SaveApplication and MoveToFolder send the finished object back
 * through the provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Galdezo.Logger;
using System.Drawing;

namespace Galdezo.Server.Connector.MicrosoftSCCM {
    public class SCCM {
        /// <summary>
        /// Holds reflected Type handles resolved once per toolkit folder. Field names do not match
        /// the classes they hold (UniqueIdType holds ConnectionOptions, for instance), so check the
        /// constructor before using a field.
        /// </summary>
        private class ConnectorTypes {
            internal readonly Type ProviderType;
            internal readonly Type ContentType;
            internal readonly Type ManagerType;
            internal readonly Type UniqueIdType;
            internal readonly Type ContentRefType;
            internal readonly Type ApplicationType;
            internal readonly Type ObjectByNameType;
            internal readonly Type ContentFactoryType;
            internal readonly Type FolderType;
            internal readonly Type IconType;
            internal readonly Type CollectionType;
            internal readonly Type SettingType;
            internal readonly Type FieldHolderType;
            internal readonly Type StaticHostType;
            internal readonly Type ExpressionType;
            internal readonly Type OperatorType;
            internal readonly Type OperatorHostType;
            internal readonly Type RuleType;
            internal readonly Type SeverityEnumType;
            internal readonly Type EnumWrapperType;
            internal readonly Type EnumType;
            internal readonly Type DeploymentExpressionType;
            internal readonly Type DeploymentSettingsType;
            internal readonly Type DeploymentOperatorType;
            internal readonly Type DeploymentRuleType;
            internal readonly Type DeploymentEnumType;

            /// <summary>
            /// The six named assemblies are loaded first so that four of them can be kept for type
            /// lookup. The loop then loads every top-level *.dll in the folder, which excludes
            /// subfolders, so that dependencies are already in the load context when types are
            /// resolved. A missing named file makes Assembly.LoadFrom throw, and the folder is then
            /// never cached.
            /// </summary>
            internal ConnectorTypes(string toolkitFolder) {
                LogManager.Write(LogLevel.Debug, "--- Loading SCCM Assemblies for {0} ---", toolkitFolder);
                var adminToolkitConsoleAssembly = LoadAssembly( toolkitFolder, "Microsoft.ConfigurationManagement.AdminConsole.AppManFoundation.dll");
                var contentLibDLL = LoadAssembly( toolkitFolder, "Microsoft.ConfigurationManagement.ContentLibraryAccess.dll");
                var remoteObjectsDLL = LoadAssembly( toolkitFolder, "Microsoft.ConfigurationManagement.RemoteObjects.dll");
                var sccmDLL = LoadAssembly( toolkitFolder, "Microsoft.ConfigurationManagement.ApplicationManagement.dll");
                LoadAssembly( toolkitFolder, "Microsoft.ConfigurationManagement.AdminConsole.CMUtilities.dll");
                LoadAssembly( toolkitFolder, "Microsoft.ConfigurationManagement.ClientConfigManager.CoreClientAccess.dll");

                foreach (var dllfile in Directory.GetFiles( toolkitFolder, "*.dll")) {
                    LoadAssembly( toolkitFolder, Path.GetFileName(dllfile));
                }

                this.ProviderType = LoadType(adminToolkitConsoleAssembly, "Microsoft.ConfigurationManagement.AdminConsole.SoftwareCatalog.SecuredApplicationStoreNamespace.ApplicationStoreFolderManager");
                this.ContentType = LoadType(contentLibDLL, "Microsoft.ConfigurationManagement.ContentLibraryAccess.ContentLibrary");
                this.ManagerType = LoadType( contentLibDLL, "Microsoft.ConfigurationManagement.ContentLibraryAccess.ContentFile");
                this.UniqueIdType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.ConnectionOptions");
                this.ContentRefType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsConnection");
                this.ApplicationType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsPage");
                this.ObjectByNameType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsQuery");
                this.ContentFactoryType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsObjectContentExtractor");
                this.FolderType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsAdminActionWorkspace");
                this.IconType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsApplicationIcon");
                this.CollectionType = LoadType( remoteObjectsDLL, "Microsoft.ConfigurationManagement.RemoteObjects.SmsFolderNode");
                this.SettingType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Application");
                this.FieldHolderType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.ContentRef");
                this.StaticHostType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Expression");
                this.ExpressionType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Operand");
                this.OperatorType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Operator");
                this.OperatorHostType = LoadType(sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.PropertyType");
                this.RuleType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Rule");
                this.SeverityEnumType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Severity");
                this.EnumWrapperType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.Setting");
                this.EnumType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.SettingLogicalName");
                this.DeploymentExpressionType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.UserContext");
                this.DeploymentSettingsType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.WindowsInstaller");
                this.DeploymentOperatorType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.RuleExpression");
                this.DeploymentRuleType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.RuleExpressionOperator");
                this.DeploymentEnumType = LoadType( sccmDLL, "Microsoft.ConfigurationManagement.ApplicationManagement.RuleExpressionOperand");
            }

            private static Assembly LoadAssembly(string toolkitFolder, string dll) {
                return Assembly.LoadFrom(Path.Combine( toolkitFolder, dll));
            }

            /// <summary>
            /// Returns null instead of throwing when the type is absent, logging an error only. A
            /// null field fails later, when a method passes it to Activator.CreateInstance or calls
            /// reflection on it.
            /// </summary>
            private static Type LoadType(Assembly assembly, string typeName) {
                var type = assembly.GetType(typeName);
                if (type == null) {
                    LogManager.Write(LogLevel.Error, "--- FAILED to load {0} ---", typeName);
                }

                return type;
            }
        }

        /// <summary>
        /// Static and shared by every SCCM instance, keyed by the folder string with the default
        /// ordinal, case-sensitive comparer. Two spellings of the same folder therefore load the
        /// types twice.
        /// </summary>
        private static readonly Dictionary<string, ConnectorTypes> ToolkitCache = new Dictionary<string, ConnectorTypes>();

        private readonly ConnectorTypes types;

        /// <summary>
        /// Both fields are dynamic, so every member call on them is bound at run time. A wrong
        /// member name or wrong argument count throws RuntimeBinderException at the call rather
        /// than at build time.
        /// </summary>
        private readonly dynamic content;
        private readonly dynamic provider;

        /// <summary>
        /// Set once in the constructor and placed in the first argument of every connection option
        /// built by CreateUniqueId.
        /// </summary>
        private readonly Guid connectionId;

        /// <summary>
        /// The lock covers both the lookup and the construction, so concurrent callers with the
        /// same folder get one shared instance. The entry is stored only after the constructor
        /// returns, so a folder that failed to load is retried on the next call.
        /// </summary>
        private static ConnectorTypes GetTypes(string toolkitFolder) {
            lock (ToolkitCache) {
                if (!ToolkitCache.TryGetValue( toolkitFolder, out var toolkit)) {
                    ToolkitCache[ toolkitFolder] = toolkit = new ConnectorTypes( toolkitFolder);
                }

                return toolkit;
            }
        }

        /// <summary>
        /// A blank or whitespace domain selects the one-argument MachineName overload. Otherwise
        /// the server, domain and mode are all passed on, and mode may still be null.
        /// </summary>
        internal SCCM(string toolkitFolder, string server, string domain = null, string mode = null) {
            this.types = GetTypes( toolkitFolder);

            this.content = System.Activator.CreateInstance( this.types.ContentType);
            this.provider = System.Activator.CreateInstance( this.types.ProviderType);
            if (string.IsNullOrWhiteSpace( domain)) {
                LogManager.Write(LogLevel.Info, "Creating WMI SccmConnection to {0}", server);
                this.provider.MachineName(server);
            }
            else {
                LogManager.Write(LogLevel.Info, "Creating WMI SccmConnection to {0} with credentials", server);
                this.provider.MachineName(server, domain, mode);
            }

            var session = this.provider.CreateSession("SMS_ProviderLocation");
            var query = "SELECT SiteCode FROM SMS_ProviderLocation WHERE ProviderForLocalSite=true";
            // Takes the ConnectionAccount item of the query result and parses it as a GUID. Text
            // that is not a GUID makes Guid.Parse throw FormatException, so construction fails.
            this.connectionId = Guid.Parse(session.GetSmsObjects(query, (Dictionary<string, object>) null)["ConnectionAccount"].Item);

            LogManager.Write(LogLevel.Info, "Using {0}", this.connectionId);
        }

        private object CreateUniqueId(string machineName) {
            // Builds ConnectionOptions-style arguments: the first is two backslashes followed by
            // the connection GUID. The second becomes, for machine "localhost",
            // "localhost\root\sms\site_" plus a fresh GUID, so no two calls give the same path.
            return System.Activator.CreateInstance( this.types.UniqueIdType, $"\\\\{this.connectionId}", $"{machineName}\\root\\sms\\site_{Guid.NewGuid()}");
        }

        /// <summary>
        /// Same as the overload above, but the caller's GUID replaces the random one, so equal
        /// GUIDs give equal paths.
        /// </summary>
        private object CreateUniqueId(string machineName, Guid guid) {
            return System.Activator.CreateInstance( this.types.UniqueIdType, $"\\\\{this.connectionId}", $"{machineName}\\root\\sms\\site_{guid}");
        }

		/// <summary>
		/// Each call gets a new random site suffix through CreateUniqueId, unlike GetObjectByGuid
		/// below.
		/// </summary>
		internal object CreateContentObject() {
            var connectionOptions = CreateUniqueId("localhost");
            return System.Activator.CreateInstance( this.types.ContentRefType, connectionOptions);
        }

		internal object GetObjectByGuid(Guid guid) {
            var connectionOptions = CreateUniqueId("localhost", guid);
            return System.Activator.CreateInstance( this.types.ContentRefType, connectionOptions);
        }

        /// <summary>
        /// Uses only the first query result. No result gives null before Connect is called, so
        /// Connect must run on a real object before content.GetConnection receives it. The Result
        /// member of the returned object is what the caller gets.
        /// </summary>
        internal object FindApplicationById(Guid siteId) {

	        var query = string.Format("Select ServerName from SMS_SCI_SiteDefinition where SiteCode = '{1}'", this.connectionId.ToString(), siteId.ToString());
	        var enumerator = this.provider.CreateSession.GetSmsObjects( query).GetEnumerator() as IEnumerator;
	        enumerator.MoveNext();
	        dynamic current = enumerator.Current;

			if(current == null) return null;

	        current.Connect();
	        dynamic result = this.content.GetConnection(current);
            return result.Result;
		}

        internal object NewApplication() {
            return System.Activator.CreateInstance( this.types.ApplicationType);
        }

        /// <summary>
        /// A null array makes MemoryStream throw ArgumentNullException, and bytes that are not a
        /// supported image make the Bitmap constructor throw.
        /// </summary>
        internal object CreateIconFromBytes(byte[] data) {
            Bitmap Bitmap;
            using (var memoryStream = new MemoryStream(data))
                Bitmap = new Bitmap(memoryStream);

            return System.Activator.CreateInstance( this.types.IconType, new object[] { Bitmap, });
        }

        internal object CreateObjectByName(string siteCode) {
            var connectionOptions = CreateUniqueId("localhost");
            return System.Activator.CreateInstance( this.types.ObjectByNameType, connectionOptions, siteCode);
        }

/// <summary>
/// CreateFromFolder is invoked with a null target, so it must be a static method. GetMethod throws
/// AmbiguousMatchException if ContentFactoryType declares more than one public method of that name.
/// </summary>
internal object CreateContentFromFolder(string path) {
	return this.types.ContentFactoryType.GetMethod("CreateFromFolder").Invoke(null, new object[] { path });
}

internal object NewContentRef(object content) {
return System.Activator.CreateInstance( this.types.FolderType, content);
        }

        internal object NewEmptyCollection() {
            return System.Activator.CreateInstance( this.types.CollectionType);
        }

        /// <summary>
        /// Enum.Parse is case-sensitive here and also accepts numeric strings, so "3" maps to the
        /// member with value 3. An unknown name throws ArgumentException. The parsed value and a
        /// null are passed as the two constructor arguments.
        /// </summary>
        internal object CreateEnumInstance(string value) {
            return System.Activator.CreateInstance( this.types.EnumWrapperType, System.Enum.Parse( this.types.EnumType, value), null);
        }

        /// <summary>
        /// The app and setting arguments are dynamic, so the CreateInstance call binds at run time
        /// and result is dynamic too. The seven arguments are passed in the order shown, and the
        /// constructor must accept them positionally.
        /// </summary>
        internal object NewSettingReference(dynamic app, dynamic setting, string methodType = null,
            bool isChangeable = false) {
            var result = System.Activator.CreateInstance( this.types.SettingType,
                app.CI_ID,
                app.LogicalName,
                app.Revision,
                setting.CI_ID,
                setting.LogicalName,
                setting.Revision,
                isChangeable);
            // The enum type for methodType comes from the runtime type of the MethodType value the
            // constructor already set. This step is skipped when methodType is null, leaving that
            // default in place.
            if (methodType != null) result.MethodType = System.Enum.Parse(result.MethodType.GetType(), methodType);
            return result;
        }

        /// <summary>
        /// Finds a public static field on StaticHostType by name and reads it with a null instance.
        /// An unknown name makes GetField return null, and GetValue then throws
        /// NullReferenceException.
        /// </summary>
        internal object GetStaticFieldValue(string key) {
            return this.types.StaticHostType.GetField( key).GetValue( null);
        }

        /// <summary>
        /// Resolves name through GetStaticFieldValue and passes the field value with key to the
        /// FieldHolderType constructor.
        /// </summary>
        internal object CreateFromFieldValue(string key, string name) {
            return System.Activator.CreateInstance( this.types.FieldHolderType, key, GetStaticFieldValue( name));
        }

        /// <summary>
        /// Operands are added to the collection in argument order. For example, NewExpression("X",
        /// a, b) adds a then b, then pairs the collection with the static field X of
        /// OperatorHostType. An unknown operator name throws as in GetStaticFieldValue.
        /// </summary>
        internal object NewExpression(string @operator, params object[] operands) {
            dynamic expression = System.Activator.CreateInstance(this.types.ExpressionType);
            foreach (var operand in operands) expression.Add(operand);
            return System.Activator.CreateInstance( this.types.OperatorType, this.types.OperatorHostType.GetField( @operator).GetValue(null), expression);
        }

        /// <summary>
        /// Severity must name a member of SeverityEnumType, otherwise Enum.Parse throws. The third
        /// constructor argument is always null.
        /// </summary>
        internal object NewRulesRule(string name, string severity, object expression) {
            return System.Activator.CreateInstance( this.types.RuleType, name, System.Enum.Parse( this.types.SeverityEnumType, severity), null,
                expression);
        }

        /// <summary>
        /// All eight values are handed positionally to the DeploymentSettingsType constructor, and
        /// technology is first parsed through Enum.Parse against DeploymentEnumType.
        /// </summary>
        internal object CreateDeploymentSettings(string guid, string version, int priority, string machineName, string name,
            int operatingSystemRequirements, string technology, bool installationBehaviourType) {
            return System.Activator.CreateInstance( this.types.DeploymentSettingsType, guid, version, priority, machineName, name, operatingSystemRequirements,
                System.Enum.Parse( this.types.DeploymentEnumType, technology), installationBehaviourType);
        }

        /// <summary>
        /// Mirrors NewExpression with the deployment-type classes. The operator is still looked up
        /// on the same OperatorHostType.
        /// </summary>
        internal object NewDeploymentTypeExpression(string @operator, params object[] operands) {
            dynamic expression = System.Activator.CreateInstance(this.types.DeploymentExpressionType);
            foreach (var operand in operands) expression.Add(operand);
            return System.Activator.CreateInstance( this.types.DeploymentOperatorType, this.types.OperatorHostType.GetField( @operator).GetValue(null), expression);
        }

        /// <summary>
        /// Mirrors NewRulesRule but constructs DeploymentRuleType, with severity still parsed
        /// against SeverityEnumType.
        /// </summary>
        internal object NewRulesDeploymentTypeRule(string name, string severity, object expression) {
            return System.Activator.CreateInstance( this.types.DeploymentRuleType, name, System.Enum.Parse( this.types.SeverityEnumType, severity), null,
                expression);
        }

        /// <summary>
        /// Target must be set before PutInstance so the app is what gets written. Result is
        /// disposed only after the put returns, and an exception from either call propagates out of
        /// this method.
        /// </summary>
        internal bool SaveApplication(object app) {
            var objectContents = this.content.Instance(this.provider);
            objectContents.Target = app;
            this.content.PutInstance(objectContents);
            objectContents.Result.Dispose();
			return true;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a\b"c becomes a\\b\"c inside the quoted value. A
        /// null container formats as an empty string. Only the first match is read, and no match
        /// returns 0.
        /// </summary>
        internal uint GetTypeIdByIndex(uint rootFolder, string container) {
            var query = string.Format("SELECT * FROM SMS_BaseClientFeatureStatus " +
                                      "WHERE FolderType = {0} " +
                                      "AND InstanceGuid = \"{1}\"",
                rootFolder.ToString(), container?.Replace("\\", "\\\\").Replace("\"", "\\\""));
            var objContainerNodes = this.provider.ObjContainerNode.Search(query);

            var enumerator = objContainerNodes.GetEnumerator() as IEnumerator;
            enumerator.MoveNext();
            dynamic current = enumerator.Current;
            return current == null ? 0 : (uint) Convert.ToUInt32(current.Properties["ID"]);
        }

        /// <summary>
        /// The object key is built as ModelPath, a slash and Model.LogicalName, so "P" and "L" give
        /// "P/L". It is wrapped in a one-element array and sent together with the target folder ID,
        /// which callers can obtain from GetTypeIdByIndex.
        /// </summary>
        internal void MoveToFolder(dynamic app, uint folder) {
            var query = this.provider.Get("ObjContainerItem");
            var parameters = new Dictionary<string, object> {
                { "Flags", 0 },
                { "ObjectKey", new[] { (string) (app.ModelPath + '/' + app.Model.LogicalName) } },
                { "RootFolderType", 6000 },
                { "TargetFolder", folder }
            };
            query.Invoke("InvokeIfCanWriteTargetFolder", parameters);
        }
    }
}
