/*
 * Builds a Configuration Manager script deployment type for an MSI installer from an action's
 * settings and returns it. The installer path comes from the action's "file" setting with
 * "%conent%" replaced by the content path. The product code comes from the filters or, failing
 * that, from the MSI file itself, and it fills the handler fields and an MSI detection rule.
 * Content, when given, is attached to the handler.
 */
using System;
using Galdezo.Logger;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    public partial class Provider : ConnectorPush<Provider.Config>
    {
        public dynamic CreateDeploymentMsi(SCCM sccm, SyncReport report, Package package, Action action, Filters filters, dynamic app, dynamic content, string contentPath)
        {
#pragma warning disable CS0618
            LogManager.Write(LogLevel.Info, "Creating Deployment Type for MSI Installer...");

            var filePath = (action.Settings["file"] as string).Replace("%conent%", contentPath);
            var fileName = System.IO.Path.GetFileName(filePath);
            // When the filters yield no setting, productCode is null and the MSI at filePath is
            // read below, so that file must then exist.
            var productCode = GetFirstFilterSetting(filters);

            if (productCode == null)
            {
                var msi = new MSI(filePath);
                productCode = msi.ProductCode();
            }

            dynamic deploymentType = sccm.CreateObjectByName("Microsoft.ConfigurationManagement.ApplicationManagement.ScriptDeploymentType");
            deploymentType.Title = string.IsNullOrEmpty(action.Name) ? "MSI Installer" : action.Name;
            deploymentType.DeploymentTypeIndex = 1;

            dynamic nativeDeploymentHandler = deploymentType.NativeDeploymentHandler;
            nativeDeploymentHandler.Technology = productCode;
            nativeDeploymentHandler.ProductCode = productCode;
            // Only the file name is kept, relative to the content root: "C:\pkg\setup.msi" becomes
            // ".\setup.msi".
            nativeDeploymentHandler.SourceLocation = @".\" + fileName + "";

            if (action.Settings.TryGetValue("argumentsInstall", out dynamic installArgument))
            {
                var value = installArgument as string;

                // A missing, non-string or empty setting leaves SourceLocation unchanged.
                if (value != null && !string.IsNullOrEmpty(value))
                    nativeDeploymentHandler.SourceLocation += "/q " + value.Replace("%conent%", contentPath) + "";
            }

            if (action.Settings.TryGetValue("argumentsUninstall", out dynamic uninstallArgument))
            {
                var value = uninstallArgument as string;

                if (value != null && !string.IsNullOrEmpty(value))
                    nativeDeploymentHandler.SourceLocation += "/q " + value.Replace("%conent%", @"%2B");
            }

            nativeDeploymentHandler.DetectionClauses = @"<DetectionRule><MsiInstallerDetectionClause ProductCode=""" + productCode + @""" /></DetectionRule>";
            // The name is parsed against the runtime type of the current value, so that enum type
            // is never named here.
            nativeDeploymentHandler.DetectionMethod = Enum.Parse(nativeDeploymentHandler.DetectionMethod.GetType(), "ProductCode");

            // With null content, the deployment type is returned without contents or an install
            // content reference.
            if (content != null)
            {
                nativeDeploymentHandler.Contents.Add(content);
                nativeDeploymentHandler.InstallContent = sccm.NewContentRef(content);
            }

            return deploymentType;
#pragma warning restore CS0618
        }
    }
}
