/*
 * Builds an SCCM deployment-type object for one package action through the dynamic sccm helper,
 * filling in its installer, detection method and command lines from the action's filters and
 * settings. The filters choose the installation behavior. The primary filter wins unless its name
 * is "nothing", and otherwise the secondary filter is tried. With neither, the method adds an info
 * detail to the sync report and returns null, so callers must handle a null result. Content is
 * attached to the installer only when it is supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Galdezo.Logger;
using Galdezo.Server;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    public partial class Provider : ConnectorPush<Provider.Config>
    {
        public dynamic CreateDeploymentProcessStart(SCCM sccm, SyncReport report, Package package, Action action, Filters filters, dynamic app, dynamic content, string contentPath)
        {
            LogManager.Write(LogLevel.Debug, "");

            dynamic deploymentType = sccm.CreateObjectByName("");
            deploymentType.Title = !string.IsNullOrEmpty(action.Name) ? action.Name : "";
            deploymentType.Version = 1;

            dynamic installer = deploymentType.Installer;
            // A fresh GUID is generated on every call, so two deployment types built for the same
            // action still get distinct unique names.
            installer.UniqueName = Guid.NewGuid().ToString();
            // The target enum type is read from the property's current value, so the parse works
            // on whatever enum the dynamic installer exposes without naming it at compile time.
            installer.InstallationBehavior = Enum.Parse(installer.InstallationBehavior.GetType(), "");

            dynamic catalog = sccm.NewEmptyCollection();

            dynamic metaDataInfo = sccm.CreateEnumInstance("DeploymentMetaData");

            dynamic deploymentInfo = sccm.NewSettingReference(app, metaDataInfo, "");

            string _installName, _installLocation;
            dynamic installBehavior;

            // If the primary filter matches but its name is "nothing", control falls through to
            // the secondary filter, which overwrites _installLocation.
            if (TryGetPrimaryFilter(filters, out _installLocation, out _installName) && !_installName.Equals("nothing"))
            {
                deploymentInfo.Priority = "Medium";
                deploymentInfo.InstallationBehavior = sccm.GetStaticFieldValue("InstallationBehaviorType");
                installBehavior = sccm.CreateFromFieldValue(_installName, "InstallationBehaviorType");
            }
            else if (TryGetSecondaryFilter(filters, out _installLocation, out string installCommand))
            {
                deploymentInfo.Priority = "Medium";
                deploymentInfo.InstallationBehavior = sccm.GetStaticFieldValue("InstallationBehaviorType");
                installBehavior = sccm.CreateFromFieldValue(installCommand, "InstallationBehaviorType");
            }
            else
            {
                report.AddDetails(EntityType.Action, SyncSeverity.Info, "No installation behaviour found for action", null);
                LogManager.Write(LogLevel.Warning, "No installation behavior found for action");
                // Returning here leaves the built deploymentType unused, and the caller receives
                // null.
                return null;
            }

            if (!ContainsIgnoreCase(_installLocation)) metaDataInfo.Publish = true;

            string installLocationType = ReplaceIgnoreCase(_installLocation);

            // For example, a location of C:\apps\setup.exe yields the command line setup.exe and
            // the working directory C:\apps.
            metaDataInfo.InstallationCommandLine = System.IO.Path.GetFileName(installLocationType);
            metaDataInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(installLocationType);

            catalog.Args.Add(metaDataInfo);

            // Combines the reference settings with the behavior value picked by whichever filter
            // branch ran.
            dynamic executableCommandInfo = sccm.NewExpression("ExecuteInstallAction", deploymentInfo, installBehavior);

            catalog.DetectAction = sccm.NewRulesRule("DefaultSetting", "", executableCommandInfo);

            installer.DetectionMethod = catalog;

            // The indexer throws KeyNotFoundException when the settings have no UninstallCommand
            // entry. A non-string value becomes null through the as cast.
            string uninstallCommand = ReplaceIgnoreCase(((Dictionary<string, object>)action.Settings)["UninstallCommand"] as string);

            installer.InstallCommandLine = Path.GetFileName(uninstallCommand);

            // SuccessExitCodes is optional, and a missing key leaves the command line unchanged.
            if (((Dictionary<string, object>)action.Settings).TryGetValue("SuccessExitCodes", out var _successExitCodes))
            {
                string successCodes = _successExitCodes as string;

                if (successCodes != null && !string.IsNullOrEmpty(successCodes))
                {
                    installer.InstallCommandLine += @"|" + successCodes.Replace("%CONTENTROOT%", contentPath);
                }
            }

            // The same runtime-type parse is used here as for InstallationBehavior.
            installer.RequireUserInteraction = Enum.Parse(installer.RequireUserInteraction.GetType(), "");
            installer.RepairInstallationSupported = Enum.Parse(installer.RepairInstallationSupported.GetType(), "");

            // Without content, neither Contents nor Source is set on the installer.
            if (content != null)
            {
                installer.Contents.Add(content);
                installer.Source = sccm.NewContentRef(content);
            }

            return deploymentType;
        }
    }
}
