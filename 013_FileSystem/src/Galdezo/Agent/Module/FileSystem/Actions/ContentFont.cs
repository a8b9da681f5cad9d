/*
 * Installs a font content item in two steps that share the State.Path value. The first handler
 * copies the font through FontInstaller.CopyFont and records the returned path; it runs in device
 * context on Windows and in the action's own context elsewhere. The second handler is yielded only
 * on Windows and installs the font from that recorded path in the action's context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class ContentFont : ActionHandler<ContentFont.Data, ContentFont.State>
{
	public sealed class Data : ContextData
	{
		public CopyPolicy Policy { get; init; } = CopyPolicy.Different;
	}

	public sealed class State : ContextState
	{
		public string Path { get; set; }
	}

	public override IEnumerable<ActionContextHandler> Create( ActionExecuteContext context )
	{
		yield return new ActionContextHandler( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) ? ActionContext.Device : context.Action.Context, ctx =>
		{
			Uri source = null;
			string name = null;
			if( ctx.Action.Attributes.TryGetValue( "Source", out Shared.Attribute a )
				&& a.Link is ContentRef content )
			{
				name = content.FileName;
				source = Shared.Agent.Instance.GetContent( ctx, content );
			}

			if( source == null )
				throw new SystemException( "Invalid Source attribute." );

			// The font context follows the action's context: Device maps to FontContext.Device,
			// and any other value maps to FontContext.User.
			ctx.State.Path = FontInstaller.CopyFont( VfsFile.Open( source ), ctx.Data.Policy, name, ctx.Action.Context == ActionContext.Device ? FontContext.Device : FontContext.User );
		} );

		if( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
			yield break;

		yield return new ActionContextHandler( context.Action.Context, ctx =>
		{
			if( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
				return;

			if( ctx.State.Path != null )
				FontInstaller.Install( ctx.State.Path );
		} );
		yield break;
	}
}
