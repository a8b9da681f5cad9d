/*
 * Fetches tasks and writes them to the pipeline, from a piped server, a piped scheduled task, or
 * else the root collection. An optional state filter is built first, then exactly one lookup runs:
 * by ID, by search text, by name pattern, or unfiltered.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using ServerPrimary = Galdezo.Server.PowerShell.Types.ServerPrimary;
using ScheduledTask = Galdezo.Server.PowerShell.Types.ScheduledTask;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet( VerbsCommon.Get, "GaldezoTask", DefaultParameterSetName = DefaultParameterSetName )]
	[OutputType( "Task" )]
	public class GetTask
		: BaseCmdlet
	{
		private const string DefaultParameterSetName = "None";
		private const string ServerParameterSetName = "Server";
		private const string ScheduledTaskParameterSetName = "ScheduledTask";
		[Parameter( Position = 0, Mandatory = true, ParameterSetName = ServerParameterSetName, ValueFromPipeline = true )]
		[ValidateNotNullOrEmpty()]
		public ServerPrimary Server { get; set; }
		[Parameter( Position = 0, Mandatory = true, ParameterSetName = ScheduledTaskParameterSetName, ValueFromPipeline = true )]
		[ValidateNotNullOrEmpty()]
		public ScheduledTask ScheduledTask { get; set; }
		[Parameter( Position = 1 )]
		[ValidateNotNullOrEmpty()]
		public Guid[] ID { get; set; }
		[Parameter]
		[ValidateNotNullOrEmpty()]
		public string Search { get; set; }
		[Parameter]
		[ValidateNotNullOrEmpty()]
		public string Name { get; set; }
		[Parameter]
		public TaskState[] State { get; set; }
		protected override void ProcessRecord( GaldezoContext context )
		{
			// Duplicate GUIDs collapse here, so one ID passed twice still takes the single Get
			// path.
			var ids = new HashSet<Guid>();
			if ( ID != null )
				foreach ( var id in ID )
					ids.Add( id );
			var results = new List<Object>( ids.Count );
			// A bound Server wins, then ScheduledTask; the root tasks are used only when neither
			// yields a collection.
			var tasks = Server?.GetData()?.Tasks ?? ScheduledTask?.GetData()?.Tasks ?? context.Root.Tasks;
			var query = new Dictionary<string, Object>();
			// With two states the filter reads "state eq in (X,Y)" from each value's name; the
			// Name branch appends its clause with "and" instead of replacing this.
			if ( State != null && State.Length > 0 )
				query[ "filters" ] = "state eq in (" + string.Join( ",", State ) + ")";
			// ID outranks Search, which outranks Name.
			if ( ids.Count == 1 )
			{
				var result = tasks.Get( ids.First(), query );
				results.Add( result );
			}
			else if ( ids.Count > 1 )
			{
				// Several IDs are matched by listing everything passing the state filter and
				// keeping hits locally.
				foreach ( var result in tasks.List( query ) )
				{
					if ( ids.Contains( result.ID ) )
						results.Add( result );
				}
			}
			else if ( Search != null )
				results.AddRange( tasks.List( new Dictionary<string, Object>( query ) { [ "search" ] = Search } ) );
			else if ( Name != null )
				results.AddRange( tasks.List( new Dictionary<string, Object>( query ) { [ "filters" ] = ( query.TryGetValue( "filters", out var filter ) ? filter + " and " : "" ) + "name like \"" + WildcardToRegex( Name.ToLower() ) + "\"" } ) );
			else
				results.AddRange( tasks.List( query ) );
			// True enumerates the list, emitting each task separately.
			WriteObject( results, true );
		}
		protected override void Postprocess( GaldezoContext context )
		{
		}
	}
}
