/*
 * Extracts a zip content item into a destination folder, optionally opened with a stored
 * credential. One handler resolves source and credential the same way the copy action does, then
 * walks the archive entries. It rejects any entry whose resolved path escapes the destination,
 * recreates folder entries, and writes file entries with overwrite enabled. A set of folder paths
 * already created avoids repeated CreateDirectory calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Actions;

public sealed class ContentExtract : ActionHandler<ContentExtract.Data>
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
			Credential credential = null;

			if( ctx.Action.Attributes.TryGetValue( "Source", out Shared.Attribute a )
				&& a.Link is ContentRef content )
			{
				_ = content.FileName;
				source = Shared.Agent.Instance.GetContent( ctx, content );
			}

			if( source == null )
				throw new SystemException( "Invalid Source attribute." );

			if( ctx.Action.Attributes.TryGetValue( "Credential", out a )
				&& a.Link != null )
				credential = Shared.Agent.Instance.GetCredential( ctx.Environment, a.Link.ID );

			using VfsDirectory destination = VfsDirectory.Open( ctx.Variables.Parse( ctx, ctx.Data.Destination ), credential?.ToNetworkCredential() );
			VfsFile sourceFile = VfsFile.Open( source );

			if( ctx.Data.Policy != CopyPolicy.Always
				&& !destination.Exists )
				destination.Create();

			// The set is seeded with the destination itself so that folder is not created again,
			// and each later entry adds its folder path once that folder is created.
			HashSet<string> foldersCreated = new HashSet<string> { destination.FullName };
			// Root always ends in a separator, so the prefix check below cannot match a sibling
			// folder such as "out2" when the destination is "out".
			string root = Path.EndsInDirectorySeparator( destination.FullName ) ? destination.FullName : destination.FullName + Path.DirectorySeparatorChar;

			using ZipArchive zip = ZipFile.OpenRead( sourceFile.FullName );
			foreach( ZipArchiveEntry entry in zip.Entries )
			{
				FileInfo destTargetInfo =
					new FileInfo( Path.Combine( destination.FullName, entry.FullName ) );

				// An entry such as "../x.txt" is normalised by FileInfo to a path outside root,
				// and that aborts the whole extraction at the first such entry.
				if( !destTargetInfo.FullName.StartsWith( root, StringComparison.Ordinal ) )
					throw new InvalidDataException( "Archive entry '" + entry.FullName + "' lies outside the destination folder." );

				//if entry is directory, recreate it at destination and move on
				if( string.IsNullOrEmpty( entry.Name ) )
				{
					if( !foldersCreated.Contains( destTargetInfo.FullName )
						&& !destTargetInfo.Exists )
					{
						Directory.CreateDirectory( destTargetInfo.FullName );
						foldersCreated.Add( destTargetInfo.FullName );
					}

					continue;
				}

				if( FontInstaller.ShouldCopy( entry, destTargetInfo, ctx.Data.Policy ) )
					continue;

				if( !foldersCreated.Contains( destTargetInfo.DirectoryName ) )
				{
					Directory.CreateDirectory( destTargetInfo.DirectoryName );
					foldersCreated.Add( destTargetInfo.DirectoryName );
				}

				//only override read-only flag if file exists and overwriting is enabled
				if( destTargetInfo.Exists && destTargetInfo.Attributes.HasFlag( FileAttributes.ReadOnly ) )
					File.SetAttributes( destTargetInfo.FullName, FileAttributes.Normal );

				// Passing true overwrites an existing file, and clearing the read-only flag just
				// above lets a read-only target be replaced.
				entry.ExtractToFile( destTargetInfo.FullName, true );
			}
		} );
	}
}
