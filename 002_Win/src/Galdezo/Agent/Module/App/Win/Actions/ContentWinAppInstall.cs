/*
 * Installs a Windows app package from the action's "source" content. A single device-context
 * handler copies the content to a temp file that keeps the original extension and loads the
 * package to read its identity. It then stages, provisions, installs or registers the package,
 * depending on the action's context and the Stage and Register settings. For device actions, it
 * also waits for the package to appear for the logged-on user and provisions again once if that
 * wait fails.
 */
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using Galdezo.Vfs;
using Galdezo.WindowsApp;

namespace Galdezo.Agent.Module.App.Win.Actions;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class ContentWinAppInstall:ActionHandler<ContentWinAppInstall.Data> {
    /// <summary>
    /// Stage defaults to 1 and Register to true; any Stage of 1 or more turns staging on, and 0 or
    /// less turns it off.
    /// </summary>
    public sealed class Data:ContextData {
        private readonly int m_stage = 1;
        private readonly bool m_register = true;

        public int Stage { get { return m_stage; } init { m_stage=value; } }
        public bool Register { get { return m_register; } init { m_register=value; } }
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        // Handlers must be ordered by execution order first and then registration context 
        yield return new ActionContextHandler(ActionContext.Device,static (context) => {
            // Content for app installation
            Uri? uri = null;
            string? fileName = null;


            if(context.Action.Attributes.TryGetValue("source",out Galdezo.Agent.Shared.Attribute? attribute)) {
                // The file name is used only to give the temp copy the same extension.
                if(attribute.Link is ContentRef contentRef) {
                    fileName=contentRef.FileName;
                    uri=Galdezo.Agent.Shared.Agent.Instance.GetContent(context,contentRef,false);
                }
            }

            if(uri==null) {
                throw new SystemException("Missing content source required for win app installation");
            }

            // For example, a source named "app.msixbundle" is copied to a temp file ending in
            // ".msixbundle" before it is loaded and deployed.
            Uri tempUri = VfsFile.ParseUri(Galdezo.Agent.Shared.Agent.Instance.GetTempFile(Path.GetExtension(fileName)));
            VfsFile.Open(uri,null).CopyTo(VfsFile.Open(tempUri,null));

            using(WindowsApp.WindowsApp app = WindowsApp.WindowsApp.Load(tempUri)) {
                // A bundle is identified by family name only, so provisioning and waiting target
                // the app family rather than one package in the bundle.
                Identity identity = app.IsBundle ? new Identity(app.Identity.ToFamilyName()) : app.Identity;

                if(context.Action.Context==ActionContext.Device) {
                    if(context.Data.Stage>=1) {
                        PackageDeployer.StagePackage(tempUri,false);
                    }

                    if(context.Data.Register) {
                        PackageDeployer.ProvisionForAllUsers(identity);

                        // Waits only when a user session exists: first with 3, then after
                        // provisioning again with 27, and the result of the second wait is
                        // ignored.
                        if(context.Environment.UserSession?.UserID!=null) {
                            if(!PackageDeployer.WaitForPackageInstalled(context.Environment.UserSession?.UserID,identity,3)) {
                                // Install timed out, trigger a reinstall to ensure it is installed
                                PackageDeployer.ProvisionForAllUsers(identity);

                                PackageDeployer.WaitForPackageInstalled(context.Environment.UserSession?.UserID,identity,27);
                            }
                        }
                    }
                }
                else {
                    // Non-device contexts install when both staging and registering are enabled,
                    // otherwise only stage, or only register by the package identity.
                    if(context.Data.Stage>=1 && context.Data.Register) {
                        PackageDeployer.InstallPackage(tempUri);
                    }
                    else if(context.Data.Stage>=1) {
                        PackageDeployer.StagePackage(tempUri,false);
                    }
                    else if(context.Data.Register) {
                        PackageDeployer.RegisterPackage(app.Identity);
                    }
                }
            }
        });
    }
}
