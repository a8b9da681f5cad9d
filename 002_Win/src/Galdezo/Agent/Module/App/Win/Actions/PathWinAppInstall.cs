/*
 * Installs a Windows app package from a local or remote path. Create yields a preparation step,
 * then one install step chosen by the action's context, then a cleanup step; all three share one
 * State object. Preparation copies non-native files to a temp file. In the plain user context,
 * RegisterPackage stages the package, provisions it for all users, and waits for it to appear for
 * the session user. Other contexts use DeployPackage, which picks among install, stage and
 * register calls. Cleanup deletes the temp copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using Galdezo.Vfs;
using Galdezo.WindowsApp;
using Attribute = Galdezo.Agent.Shared.Attribute;

namespace Galdezo.Agent.Module.App.Win.Actions
{
    [SupportedOSPlatform("windows10.0.17763.0")]
    public sealed class PathWinAppInstall : ActionHandler<PathWinAppInstall.Data, PathWinAppInstall.State>
    {
        /// <summary>
        /// Stage 0 skips staging, while 1 and 2 stage the package, with 2 passing true to
        /// StagePackage. Register decides whether the package is registered or provisioned
        /// afterwards.
        /// </summary>
        public sealed class Data : ContextData
        {
            public String Path { get; init; }
            public Int32 Stage { get; init; } = 1;
            public Boolean Register { get; init; } = true;
        }

        public sealed class State : ContextState
        {
            public String Path { get; set; }
            public Boolean Clean { get; set; }
        }
        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.User, PrepareMsixPackage);
            
            // Only a plain user context takes the provisioning path. Any other context, such as an
            // elevated one, runs DeployPackage in that context.
            if(context.Action.Context == ActionContext.User)
            {
                yield return new ActionContextHandler(ActionContext.User, RegisterPackage);
            }
            else
            {
                yield return new ActionContextHandler(context.Action.Context, DeployPackage);
            }

            yield return new ActionContextHandler(ActionContext.User, CleanupPackage);
        }

        private static void PrepareMsixPackage(ActionExecuteContext context)
        {
            Credential credential = null;
            if (context.Action.Attributes.TryGetValue(@"win.appx.credential.name", out Attribute value) && value.Link != null)
            {
                credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);
            }

            VfsFile file = VfsFile.Open(context.Variables.Parse(context, context.Data.Path, true), credential?.ToNetworkCredential());
            // Native files are used in place. Other files are copied to an agent temp file and
            // flagged so that CleanupPackage deletes it.
            if(file.Native)
            {
                context.State.Path = file.FullName;
            }
            else 
            {
                VfsFile temp = VfsFile.Open(Shared.Agent.Instance.GetTempFile(), null);
                file.CopyTo(temp);
                context.State.Path = temp.FullName;
                context.State.Clean = true;
            }
        }

        private static void RegisterPackage(ActionExecuteContext context)
        {
            Credential credential = null;
            if (context.Action.Attributes.TryGetValue(@"win.appx.credential.name", out Attribute value) && value.Link != null)
            {
                credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);
            }

            // The package is reopened through a directory handle that uses the credential, and the
            // package is loaded from the file's local path to read its identity.
            VfsDirectory directory = VfsDirectory.Open(VfsEntry.GetDirectoryName(context.State.Path), credential?.ToNetworkCredential());
            using(directory as IDisposable)
            {
                VfsFile file = directory.OpenFile(VfsEntry.GetFileName(context.State.Path));
                Identity identity;
                using(WindowsApp.WindowsApp package = WindowsApp.WindowsApp.Load(file.Path.LocalPath))
                {
                    // For a bundle, the identity is rebuilt from its family name, so the
                    // provisioning and wait calls target the family.
                    identity = package.IsBundle ? new Identity(package.Identity.ToFamilyName()) : package.Identity;
                }

                // Stage
                if(context.Data.Stage >= 1)
                {
                    PackageDeployer.StagePackage(new Uri(context.State.Path), context.Data.Stage == 2);
                }

                // Register
                if(context.Data.Register)
                {
                    PackageDeployer.ProvisionForAllUsers(identity);
                    // Waiting needs a session user. If the package is not reported installed after
                    // the first wait with 3, provisioning is repeated and a second wait with 27
                    // follows, and that second result is not checked.
                    if(context.Environment.UserSession?.UserID != null)
                    {
                        if(!PackageDeployer.WaitForPackageInstalled(context.Environment.UserSession?.UserID, identity, 3))
                        {
                            PackageDeployer.ProvisionForAllUsers(identity);
                            PackageDeployer.WaitForPackageInstalled(context.Environment.UserSession?.UserID, identity, 27);
                        }
                    }
                }
            }
            
        } 

        private static void DeployPackage(ActionExecuteContext context)
        {
            Uri uri = new Uri(context.State.Path);
            Identity identity;
            using(WindowsApp.WindowsApp package = WindowsApp.WindowsApp.Load(context.State.Path))
            {
                identity = package.IsBundle ? new Identity(package.Identity.ToFamilyName()) : package.Identity;
            }
            // Worked cases: Stage 1 with Register installs in one call, and Stage 2 with Register
            // stages with true, then registers. Stage 3 with Register falls to the staging branch
            // and is not registered. Stage 0 with Register only registers, and Stage 0 without
            // Register does nothing.
            if(context.Data.Stage == 1 && context.Data.Register)
            {
                PackageDeployer.InstallPackage(uri);
            }
            else if(context.Data.Stage == 2 && context.Data.Register)
            {
                PackageDeployer.StagePackage(uri, true);
                PackageDeployer.RegisterPackage(identity);
            }
            else if(context.Data.Stage >= 1)
            {
                PackageDeployer.StagePackage(uri, context.Data.Stage == 2);
            }
            else if(context.Data.Register)
            {
                PackageDeployer.RegisterPackage(identity);
            }
        }

        private static void CleanupPackage(ActionExecuteContext context)
        {
            // Only a temp copy made by PrepareMsixPackage is deleted.
            if(context.State.Clean)
            {
                VfsFile temp = VfsFile.Open(context.State.Path, null);
                temp.Delete();
            }

        }

    }
}
