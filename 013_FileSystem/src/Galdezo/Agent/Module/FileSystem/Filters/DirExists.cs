using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Filters;

/// <summary>
/// Verify that specified path is an existing directory
/// Credential can be specified through the 'credential' attribute
/// </summary>
public sealed class DirExists: FilterHandler<DirExists.Data>
{
	public sealed class Data : ContextData
	{
		public string Path { get; init; } = null!;
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new(context.Filter.Context, _ =>
		{
			Credential? credential = null;
			if (_.Filter.Attributes.TryGetValue("credential", out var attribute) && attribute.Link != null) 
				credential = Shared.Agent.Instance.GetCredential(_.Environment, attribute.Link.ID);

			using var dir = VfsDirectory.Open(_.Variables.Parse(_, _.Data.Path, true), credential?.ToNetworkCredential());
			
			return dir.Exists;
		});
	}
}
