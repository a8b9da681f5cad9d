/*
 * Copies a content item named by the action's Source attribute to a destination path, optionally
 * opening the destination with a stored credential. One handler resolves the source URI and
 * credential, expands variables in the destination, and passes both files to VfsFile.CopyTo with
 * the configured policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class ContentCopy : ActionHandler<ContentCopy.Data>
{
	public sealed class Data : ContextData
	{
		private readonly string destination;
		private readonly CopyPolicy policy;

		public string Destination
		{
			get => destination;
			init => destination = value;
		}

		public CopyPolicy Policy
		{
			get => policy;
			init => policy = value;
		}
	}

	public override IEnumerable<ActionContextHandler> Create( ActionExecuteContext context )
	{
		yield return new ActionContextHandler( context.Action.Context, ctx =>
		{
			Uri source = null;
			string name = null;
			Credential credential = null;

			if( ctx.Action.Attributes.TryGetValue( "Source", out Shared.Attribute a )
				&& a.Link is ContentRef content )
			{
				name = content.FileName;
				source = Shared.Agent.Instance.GetContent( ctx, content );
			}

			// A missing Source attribute, or one whose link is not a ContentRef, leaves source
			// null and fails here.
			if( source == null )
				throw new SystemException( "Invalid 'Source' attribute." );

			if( ctx.Action.Attributes.TryGetValue( "Credential", out a )
				&& a.Link != null )
				credential = Shared.Agent.Instance.GetCredential( ctx.Environment, a.Link.ID );

			string directoryPath = ctx.Variables.Parse( ctx, ctx.Data.Destination );

			// A destination ending in either slash is treated as a folder and gets the content's
			// file name appended, so "C:\Data\" with name "a.txt" becomes "C:\Data\a.txt"; any
			// other destination is used as the file path itself.
			if( !string.IsNullOrEmpty( name ) )
				if( directoryPath.EndsWith( "\\" ) || directoryPath.EndsWith( "/" ) )
					directoryPath += name;

			using VfsFile destination = VfsFile.Open( directoryPath, credential?.ToNetworkCredential() );
			VfsFile sourceFile = VfsFile.Open( source );

			if( ctx.Data.Policy != CopyPolicy.Always
				&& !destination.Parent.Exists )
				destination.Parent.Create();

			sourceFile.CopyTo( destination, ctx.Data.Policy );
		} );
	}
}
