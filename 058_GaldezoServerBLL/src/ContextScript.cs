/*
 * A context whose script is a plain value: Script reads and writes the value of the script object
 * held by the base class, which each constructor casts to ScriptValue after base construction.
 */
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class ContextScript : Context
	{
		private readonly ScriptValue<EnvironmentContext> scriptValue;

		[RestProperty( Required = true, Nullable = false, Access = RestPropertyAccessFlags.Default )]
		public override string Script
		{
			get
			{
				return scriptValue.Value;
			}

			set
			{
				scriptValue.Value = value;
			}
		}

		/// <summary>
		/// The parameterless form starts from a new record whose type is set to Script.
		/// </summary>
		public ContextScript() : base( new global::Galdezo.Server.DAL.Context() { Type = (byte)ContextType.Script } )
		{
			scriptValue = script as ScriptValue<EnvironmentContext>;
		}

		public ContextScript( Galdezo.Server.DAL.Context data ) : base( data )
		{
			scriptValue = script as ScriptValue<EnvironmentContext>;
		}
	}
}
