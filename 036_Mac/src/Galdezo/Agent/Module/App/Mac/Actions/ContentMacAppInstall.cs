/*
 * Installs a Mac application from the action's content file. The content attribute and the
 * optional licenseFile attribute are resolved to URLs and opened as local files. The file is then
 * either converted into a package for /Applications, together with the licence, or extracted as an
 * archive into an install path. A missing content link or a false install result raises an
 * AgentException.
 */
using System.Runtime.Versioning;

using Galdezo.Agent.Shared;
using Galdezo.PList;
using Galdezo.Vfs;

using Attribute = Galdezo.Agent.Shared.Attribute;


namespace Galdezo.Agent.Module.App.Mac.Actions;


[SupportedOSPlatform("osx")]
public sealed class ContentMacAppInstall : ActionHandler<ContentMacAppInstall.Data>
{
    public sealed class Data : ContextData
    { }


    public override string? ConcurrencyScope => "mac-app-install";
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;


    public override IEnumerable<ActionHandler<Data>.ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context, __ =>
        {
            Uri? url = null;
            string? filename = null;
            Uri? licenseUrl = null;

            if (context.Action.Attributes.TryGetValue("content", out Attribute? contentAttribute) && contentAttribute.Link is ContentRef contentRef)
            {
                filename = contentRef.FileName;
                url = Shared.Agent.Instance.GetContent(context, contentRef);
            }

            if (context.Action.Attributes.TryGetValue("licenseFile", out Attribute? licenseAttribute) && licenseAttribute.Link is ContentRef licenseRef)
            {
                _ = licenseRef.FileName;
                licenseUrl = Shared.Agent.Instance.GetContent(context, licenseRef);
            }

            // url stays null when the content attribute is absent or its link is not a ContentRef,
            // whereas a missing licence only leaves licenseUrl null.
            if (url == null)
            {
                throw new AgentException("No file URL specified.");
            }

            // Only user and elevated-user contexts read the .InstallPath variable; every other
            // context passes null to MacApp.GetInstallPath.
            string? installPath = context.Action.Context == ActionContext.User || context.Action.Context == ActionContext.ElevatedUser ? context.Variables.Get(".InstallPath", false) : null;

            bool installed;

            // The extension comes from the content's file name, so for example Tool.zip yields
            // .zip, which serves both for this test and as the extractor's format hint.
            if (PackageTools.IsPackageExtension(Path.GetExtension(filename)))
            {
                installed = PackageTools.ConvertToPackage(VfsFile.Open(url)!.FullName, ".pkg", "/Applications", licenseUrl != null ? VfsFile.Open(licenseUrl)!.FullName : null);
            }
            else
            {
                installed = ArchiveExtractor.Extract(VfsFile.Open(url)!.FullName, MacApp.GetInstallPath(installPath), Path.GetExtension(filename));
            }

            if (!installed)
            {
                throw new AgentException("Failed to install application.");
            }
        });
    }
}
