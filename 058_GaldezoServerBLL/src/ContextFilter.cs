/*
 * A context whose script is a filter script: Filters reads and writes the filters of the script
 * object that the base class holds, which each constructor casts to ScriptFilter after base
 * construction.
 */
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class ContextFilter : Context
	{
		private readonly ScriptFilter<EnvironmentContext> scriptValue;

		[RestProperty( Required = true, Nullable = false )]
		public ScriptFilters Filters
		{
			get
			{
				return scriptValue.Filters;
			}

			set
			{
				scriptValue.Filters = value;
			}
		}

		/// <summary>
		/// The parameterless form starts from a new record whose type is set to Filter.
		/// </summary>
		public ContextFilter() : base( new global::Galdezo.Server.DAL.Context() { Type = (byte)ContextType.Filter } )
		{
			scriptValue = script as ScriptFilter<EnvironmentContext>;
		}

		public ContextFilter( Galdezo.Server.DAL.Context data ) : base( data )
		{
			scriptValue = script as ScriptFilter<EnvironmentContext>;
		}
	}
}
