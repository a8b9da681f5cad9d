/*
 * Pushes one package into SCCM as an application and reports what happened. A null package only
 * produces a warning. Otherwise, inside an Impersonator scope opened with the configured
 * credentials, the method finds or creates the application and rebuilds its display info and
 * deployment types. It extracts the content into a folder named after the package GUID, turns each
 * action of the enabled install and uninstall action sets into a deployment type with dependency
 * rules, and saves with one retry. Only a newly created application is then moved into the
 * configured console folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using Galdezo.Server.Connector.MicrosoftSCCM;
using Galdezo.Common;
using Galdezo.Logger;
using System.Threading;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    public partial class Provider : ConnectorPush<Provider.Config>
    {
        /// <summary>
        /// An id that is null, or that matches no existing application, leads to a new application.
        /// The GUID actually used is returned in report.Id.
        /// </summary>
        public override SyncReport Update(ConnectorContext context, string id, Package package)
        {
            SyncReport report = new SyncReport();
            // The report starts as Success, and each step below adds its own detail entries with
            // their own severity.
            report.Severity = SyncSeverity.Success;

            //When package is deleted
            if (package == null)
            {
                // A deletion is not carried out in SCCM. It is logged as an error, but the report
                // only carries a warning.
                LogManager.Write(LogLevel.Error, "[SCCM] Package got deleted! This is currently not supported by SCCM!");
                // The caller's id is echoed back because no application was touched.
                report.Id = id;
                report.AddDetails(EntityType.Package, SyncSeverity.Warning, "[SCCM] Package got deleted! This is currently not supported by SCCM!");
                return report;
            }

            //When package is added or updated
            using (var impersonator = new Impersonator(this.configuration.username, this.configuration.password))
            {
                SCCM sccm = new SCCM(this.configuration.assemblyPath, this.configuration.address, this.configuration.username, this.configuration.password);
                // Guid.Parse throws a FormatException on an id that is not a GUID, and that
                // exception leaves the method without a report.
                Guid packageId = id == null ? Guid.NewGuid() : Guid.Parse(id);
                dynamic SCCMPackage = null;

                if (id != null)
                {
                    try
                    {
                        // A lookup failure is logged and rethrown, so the whole update aborts
                        // rather than silently creating a duplicate.
                        SCCMPackage = sccm.FindApplicationById(packageId);
                    }
                    catch (Exception e)
                    {
                        LogManager.Write(LogLevel.Error, "[SCCM] Can not retreive package with ID {0}.\r\n{1}", packageId, e.ToString());
                        throw;
                    }     
                }

                bool isNew = SCCMPackage == null;

                if (isNew)
                {
                    // A fresh GUID replaces the parsed one even when an id was given but not
                    // found. The returned report.Id therefore differs from the id passed in.
                    packageId = Guid.NewGuid();
                    LogManager.Write(LogLevel.Info, "[SCCM] Adding new package '{0}'.", package.Name);
                    SCCMPackage = sccm.GetObjectByGuid(packageId);
                    // SendPriority starts at 1 and is logged and reported as the revision.
                    SCCMPackage.SendPriority = 1;
                }
                else
                {
                    LogManager.Write(LogLevel.Info, "[SCCM] Updating package '{0}'.", package.Name);

                    // Existing deployment types are dropped so the loop below rebuilds them from
                    // scratch, which prevents duplicates on each update.
                    SCCMPackage.DeploymentTypes.Clear();
                    // The revision is bumped on every update, for example from 3 to 4.
                    SCCMPackage.SendPriority++;
                }

                SCCMPackage.AutoInstall = true;

                // Falls back to Name only when DisplayName is null; an empty DisplayName is kept.
                SCCMPackage.Name = package.DisplayName ?? package.Name;

                // Clearing first leaves exactly one display-info entry, built from the current
                // package.
                SCCMPackage.DisplayInfo.Clear();
                SCCMPackage.DisplayInfo.Add(SetPackageProperties(sccm, package));
                SCCMPackage.DisplayInfo.DefaultLanguage = this.configuration.language;

                //Create source path
                string packageContentPath = Path.Combine(this.configuration.contentPath, packageId.ToString());
                dynamic folder = null;
                // The content folder is contentPath\<packageId>. If extraction fails, the method
                // returns an Error report before saving, so none of the changes made above reach
                // SCCM.
                try
                {
                    folder = ExtractPackageContent(sccm, context, package, packageContentPath, impersonator);
                }
                catch (Exception e)
                {
                    report.AddDetails(EntityType.Package, SyncSeverity.Error, "[SCCM] Package content folder could not be created.", e);
                    return report;
                }

                if (folder != null)
                {
                    // Enum.Parse takes the enum type from the property's runtime value, so no SCCM
                    // enum type has to be referenced here. Content downloads on fast networks,
                    // nothing happens on slow ones, and peer cache is off.
                    folder.OnFastNetwork = Enum.Parse(folder.OnFastNetwork.GetType(), "Download");
                    folder.OnSlowNetwork = Enum.Parse(folder.OnFastNetwork.GetType(), "DoNothing");
                    folder.PeerCache = false;
                }

                foreach(var actionset in package.Version.ActionSets)
                {
                    // Null or disabled action sets are skipped, and action sets other than Install
                    // and Uninstall are ignored.
                    if(actionset == null || actionset.Enabled == false)
                        continue;

                    if(actionset.Type == ActionSetType.Install || actionset.Type == ActionSetType.Uninstall)
                    {
                        foreach(Action onAction in actionset.Actions)
                        {
                            dynamic program = null;

                            // The action's own type picks the builder regardless of the action set
                            // type: "install" builds an MSI type, "uninstall" a process-start type
                            // and "auto" an MSP type. Any other value yields no program and is
                            // skipped.
                            switch (onAction.Type.ToLower())
                            {
                                case "install":
                                    program = CreateDeploymentMsi(sccm, report, package, onAction, actionset.Filters, SCCMPackage, folder, packageContentPath);
                                    break;

                                case "uninstall":
                                    program = CreateDeploymentProcessStart(sccm, report, package, onAction, actionset.Filters, SCCMPackage, folder, packageContentPath);
                                    break;

                                case "auto":
                                    program = CreateDeploymentMsp(sccm, report, package, onAction, actionset.Filters, SCCMPackage, folder, packageContentPath);
                                    break;

                                default:
                                    break;
                            }

                            if (program == null)
                                continue;

                            // Every dependency is attached to every program built here. The key
                            // must be the dependency's application GUID, and the value is only
                            // used in messages.
                            foreach (var dependency in package.Version.Dependencies)
                            {
                                try
                                {
                                    // A key that is not a GUID, or a failed lookup, lands in the
                                    // outer catch and becomes a warning, so the remaining
                                    // dependencies are still processed.
                                    dynamic DepPackage = sccm.FindApplicationById(Guid.Parse(dependency.Key));

                                    if (DepPackage == null)
                                    {
                                        report.AddDetails(EntityType.Package, SyncSeverity.Warning, "[SCCM] Dependency '" + dependency.Value + "' not found.");
                                        LogManager.Write(LogLevel.Error, "[SCCM] Dependency '" + dependency.Value + "' not found.");
                                        continue;
                                    }

                                    // One rule is added per deployment type of the dependency,
                                    // each made unique by "DTRule_" plus a 32-hex-digit GUID. A
                                    // failure on one type does not stop the others.
                                    foreach (dynamic deploymentType in DepPackage.DeploymentTypes)
                                    {
                                        try
                                        {
                                            var intent = sccm.NewSettingReference(DepPackage, deploymentType, "Required", true);
                                            var expression = sccm.NewDeploymentTypeExpression("Or", intent);
                                            var rule = sccm.NewRulesDeploymentTypeRule("DTRule_" + Guid.NewGuid().ToString("N"), "None", expression);

                                            program.Dependencies.Add(rule);

                                            report.AddDetails(EntityType.Package, SyncSeverity.Success, "[SCCM] Added dependency reference '" + dependency.Value + "' (" + deploymentType.Name + ").");
                                            LogManager.Write(LogLevel.Info, "[SCCM] Added dependency reference '" + dependency.Value + "' (" + deploymentType.Name + ").");
                                        }
                                        catch (Exception e)
                                        {
                                            report.AddDetails(EntityType.Package, SyncSeverity.Warning, "[SCCM] Could not import dependency reference '" + dependency.Value + "' (" + deploymentType.Name + ").", e);
                                            LogManager.Write(LogLevel.Error, "[SCCM] Could not import dependency reference '" + dependency.Value + "' (" + deploymentType.Name + ").", e);
                                        }
                                    }
                                }
                                catch(Exception e)
                                {
                                    report.AddDetails(EntityType.Package, SyncSeverity.Warning, "[SCCM] Dependency not added: " + dependency.Value, e);
                                    LogManager.Write(LogLevel.Error, "[SCCM] Dependency not added: " + dependency.Value, e);
                                }
                            }

                            // The program is added only after its dependency rules are attached.
                            SCCMPackage.DeploymentTypes.Add(program);
                        }
                    }
                }

                // The name is read through "as string" because SCCMPackage is dynamic; a null or
                // non-string name prints as "unknown".
                LogManager.Write(LogLevel.Info, "[SCCM] Saving package '{0}' (revision {1}).", SCCMPackage.Name as string ?? "unknown", SCCMPackage.SendPriority);

                try
                {
                    // On failure the save is retried once after 5 seconds. A second failure
                    // propagates out of the method.
                    sccm.SaveApplication(SCCMPackage);
                }
                catch
                {
                    LogManager.Write(LogLevel.Error, "[SCCM] Saving package failed, retrying.");
                    Thread.Sleep(5000);
                    sccm.SaveApplication(SCCMPackage);
                }

                LogManager.Write(LogLevel.Info, "[SCCM] Package saved.");
                report.AddDetails(EntityType.Package, SyncSeverity.Success, "[SCCM] Package '" + (SCCMPackage.Name as string ?? "unknown") + "' saved, revision " + SCCMPackage.SendPriority);

                // Existing applications keep their current folder; only new ones are moved, and
                // only when a folder path is configured.
                if (isNew && !string.IsNullOrEmpty(this.configuration.applicationFolder))
                {
                    string folderPath = this.configuration.applicationFolder;
                    uint folderId = 0;

                    // Each segment is resolved under the id of the previous one, starting at 0.
                    // For "Apps/Office", "Apps" is looked up under 0, then "Office" under the id
                    // found for "Apps". Empty segments from doubled slashes are skipped.
                    foreach (string folderName in folderPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A segment that resolves to 0 stops the walk and leaves folderId at 0, so
                        // no move is attempted.
                        if ((folderId = sccm.GetTypeIdByIndex(folderId, folderName)) == 0)
                        {
                            LogManager.Write(LogLevel.Error, "[SCCM] Application folder '{0}' not found.", folderPath);
                            break;
                        }
                    }

                    if (folderId != 0)
                    {
                        LogManager.Write(LogLevel.Info, "[SCCM] Moving package to folder '{0}'.", folderPath);
                        sccm.MoveToFolder(SCCMPackage, folderId);
                        report.AddDetails(EntityType.Package, SyncSeverity.Success, "[SCCM] Package moved to folder '" + folderPath + "'.");
                    }
                }

                // This is the GUID used for the content path and, for a new application, for
                // GetObjectByGuid.
                report.Id = packageId.ToString();
                return report;
            }
        }
    }
}
