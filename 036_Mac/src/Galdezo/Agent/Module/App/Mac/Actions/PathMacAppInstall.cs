/*
 * Installs a macOS app from a local or remote path. A single handler resolves an optional
 * credential, expands variables in the configured path, and opens the file through the virtual
 * file system. Package files then go to PackageTools, and any other file is extracted into the app
 * install folder. A missing file or an unsuccessful install raises AgentException. The handler
 * declares the "DiskIO" concurrency scope in per-device mode.
 */
using System.Runtime.Versioning;
using IOPath = System.IO.Path;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;
using AgentException = Galdezo.Agent.Shared.AgentException;

namespace Galdezo.Agent.Module.App.Mac.Actions;

/// <summary>Install the app from the path on macOS.</summary>
[SupportedOSPlatform("osx")]
public sealed class PathMacAppInstall : ActionHandler<PathMacAppInstall.Data>
{
	/// <inheritdoc />
	public override String ConcurrencyScope => "DiskIO";

	/// <inheritdoc />
	public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;
	
	/// <inheritdoc />
	public override IEnumerable<ActionHandler<Data>.ActionContextHandler> Create(ActionExecuteContext context)
	{
		yield return new ActionContextHandler(context.Action.Context, executeContext =>
		{
			Credential? credential = null;
			// A credential is looked up only when the CredentialID attribute exists and carries a
			// link. Otherwise the directory is opened with a null credential.
			if (executeContext.Action.Attributes.TryGetValue("CredentialID", out Shared.Attribute? attributeCredential) && attributeCredential.Link != null)
				credential = Shared.Agent.Instance.GetCredential(executeContext.Environment, attributeCredential.Link.ID);
			
			String path = executeContext.Variables.Parse(executeContext, executeContext.Data.Path, true);
			using VfsDirectory vfsDirectory = VfsDirectory.Open(VfsEntry.GetDirectoryName(path), credential?.ToNetworkCredential());
			VfsFile vfsFile = vfsDirectory.OpenFile(VfsEntry.GetFileName(path));
			if (!vfsFile.Exists)
				throw new AgentException("The specified app path does not exist");
			
			VfsFile? vfsChoice = null;
			if (!String.IsNullOrEmpty(executeContext.Data.ChoiceChangesXml))
			{
				// The choice changes file is opened with a null credential, unlike the app path.
				vfsChoice = VfsFile.Open(executeContext.Variables.Parse(executeContext, executeContext.Data.ChoiceChangesXml, true), null);
				if (!vfsChoice.Exists)
					throw new AgentException("The specified choice changes XML path does not exist");
			}

			// Only the user and elevated-user contexts pass the Environment variable to
			// GetInstallPath. All other contexts pass null.
			String? environment = executeContext.Action.Context == ActionContext.User || executeContext.Action.Context == ActionContext.ElevatedUser ? executeContext.Variables.Get("Environment", false) : null;
			// Package extensions go to ConvertToPackage with the quiet and noverify options and
			// the optional choice file path.
			Boolean success = PackageTools.IsPackageExtension(IOPath.GetExtension(vfsFile.FullName))
				? PackageTools.ConvertToPackage(vfsFile.FullName, "quiet", "noverify", vfsChoice?.FullName)
				: ArchiveExtractor.Extract(vfsFile.FullName, MacApp.GetInstallPath(environment), null);

			// Both branches return a Boolean, and false is turned into an AgentException here.
			if (!success)
				throw new AgentException($"Installing app was not successful");
		});
	}

	/// <summary>Provides data for the action.</summary>
	public sealed class Data : ContextData
	{
		/// <summary>gets or sets the local or remote path.</summary>
		public String? Path { get; init; }
		
		/// <summary>gets or sets the choice changes XML path for installing Office.</summary>
		public String? ChoiceChangesXml { get; init; }
	}
}
