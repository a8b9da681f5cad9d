/*
 * Builds an SCCM deployment type for an MSP action and returns it, or null when no usable filter
 * is configured. It creates the target, gives its installer a fresh GUID and the Msp technology,
 * and takes the content source from the primary filter as a type reference or else from the
 * secondary filter as a folder. The local path, the install parameters taken from the action
 * settings, the uninstall and execution options and any extra content are then set on the
 * installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Galdezo.Json;
using Galdezo.Common;
using Galdezo.Server.Connector;
using Galdezo.Logger;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    public partial class Provider : ConnectorPush<Provider.Config>
    {
        public object CreateDeploymentMsp(SCCM sccm, SyncReport report, Package package, Action action, Filters filters, dynamic app, dynamic content, string contentPath)
        {
            LogManager.Write(LogLevel.Debug, "CreateDeploymentType");
            
            dynamic target = sccm.CreateObjectByName("DeploymentType");

            target.Title = string.IsNullOrEmpty(action.Name) ? "MSP" : action.Name;
            target.Type = 1;

            dynamic installer = target.Installer;
            installer.Id = Guid.NewGuid().ToString();
            installer.Technology = Enum.Parse(installer.Technology.GetType(), "Msp");

            dynamic content_im  = sccm.NewEmptyCollection();
            dynamic file_target = sccm.CreateEnumInstance("ContentFile");
            dynamic file_source = sccm.NewSettingReference(app, file_target, "Local");
            dynamic file_content;
            string file_local, file_remote;
            // A primary filter whose remote value is empty falls through to the secondary filter.
            if (TryGetPrimaryFilter(filters, out file_local, out file_remote) && !file_remote.Equals(string.Empty))
            {
                file_source.Name        = "Type";
                file_source.FileUsage   = sccm.GetStaticFieldValue("Type");
                file_content            = sccm.CreateFromFieldValue(file_remote, "Type");
            }
            else if (TryGetSecondaryFilter(filters, out file_local, out file_remote))
            {
                file_source.Name        = "Directory";
                file_source.FileUsage   = sccm.GetStaticFieldValue("Folder");
                file_content            = sccm.CreateFromFieldValue(file_remote, "Folder");
            }
            else
            {
                // Callers must handle the null return; the reason is recorded only in the report
                // and the log.
                report.AddDetails(EntityType.Action, SyncSeverity.Error, "No MSP filters configured", null);

                LogManager.Write(LogLevel.Error, "Failed to create deploymenttype (MSP), no filters specified");

                return null;
            }

            if (!ContainsIgnoreCase(file_local))
            {
                // UpdateFer is set only when ContainsIgnoreCase rejects the local path; otherwise
                // it keeps the value from CreateEnumInstance.
                file_target.UpdateFer     = true;
            }

            // The path is split in two: if the replaced path is C:\src\pkg, the distribution point
            // location is "pkg" and the provider location is "C:\src".
            string src_dir        = ReplaceIgnoreCase(file_local);
            file_target.LocationOnDistributionPoint = Path.GetFileName(src_dir);
            file_target.LocationOnProvider          = Path.GetDirectoryName(src_dir);

            content_im.Files.Add(file_target);

            dynamic content_file = sccm.NewExpression("Import", file_source, file_content);
            content_im.Source    = sccm.NewRulesRule("Content", "Source", content_file);
            installer.Contents   = content_im;

            // The "upgradecode" setting must exist and be a string, or the indexer or Replace
            // throws. %CONTENT_ROOT% is substituted first, so "%CONTENT_ROOT%\x" with contentPath
            // "D:\c" becomes "D:\c\x" before ReplaceIgnoreCase runs.
            string upgrade_code = ReplaceIgnoreCase((((Dictionary<string, object>) action.Settings)["upgradecode"] as string).Replace("%CONTENT_ROOT%", contentPath));
            installer.MspInstallParameters = "<Application id=\"" + upgrade_code + "\" />";

            object src;
            if (((Dictionary<string, object>) action.Settings).TryGetValue("msp/patchfiles", out src))
            {
                string src_i = src as string;

                if (src_i != null && !string.IsNullOrEmpty(src_i))
                {
                    // The value follows " MSPFILE" with no separator, so "p.msp" appends "
                    // MSPFILEp.msp"; unlike the upgrade code, it does not go through
                    // ReplaceIgnoreCase.
                    installer.MspInstallParameters += " MSPFILE" + src_i.Replace("%CONTENT_ROOT%", contentPath);
                }
            }

            installer.UninstallOption  = Enum.Parse(installer.UninstallOption.GetType(), "Uninstall_Supersedence");
            installer.ExecutionContext = Enum.Parse(installer.ExecutionContext.GetType(), "System");

            // With null content, no content file or import reference is added.
            if (content != null)
            {
                installer.ContentFiles.Add(content);
                installer.ContentImport = sccm.NewContentRef(content);
            }

            return target;
        }
    }
}
