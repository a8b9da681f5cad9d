/*
 * Detaches a virtual disk, named by a variable-expanded disk path, in a single handler.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class DetachVirtualDisk : ActionHandler<DetachVirtualDisk.Data>
{
	public sealed class Data : ContextData
	{
		private readonly string diskPath;
		private readonly string path;

		public string DiskPath
		{
			get => diskPath;
			init => diskPath = value;
		}

		public string Path
		{
			get => path;
			init => path = value;
		}
	}

	public override IEnumerable<ActionContextHandler> Create( ActionExecuteContext context )
	{
		// An empty or whitespace Path is passed as null instead of being parsed; otherwise both
		// paths have their variables expanded before VirtualDiskManager.Detach is called.
		yield return new ActionContextHandler( context.Action.Context, ctx => { VirtualDiskManager.Detach( ctx.Variables.Parse( ctx, ctx.Data.DiskPath ), !string.IsNullOrWhiteSpace( ctx.Data.Path ) ? ctx.Variables.Parse( ctx, ctx.Data.Path ) : null ); } );
	}
}
