/*
 * Turns filter definitions into expression text and matches entries against it. Script<T> gets the
 * text from a subclass through GetValue, compiles it on the first Match into a RestEntryFilter
 * over the model of T, and reuses it until a setter calls UpdateCompiled. ScriptFilter<T> builds
 * the text from ScriptFilters, which holds sets of single filters, and leaves each filter's
 * condition to subclasses through BuildCondition and its helpers. ScriptValue<T> holds the text
 * directly. A null, blank or empty definition becomes "1 == 1", which matches everything.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Logger;

using System.Collections.Generic;
using System.Text;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Represents a compiled filter script which is matched against entries.
	/// </summary>
	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public abstract class Script<T> where T : class
	{
		/// <summary>
		/// Held only while the compiled filter is built and assigned, so concurrent compiles assign
		/// one after another.
		/// </summary>
		private readonly object compileLock = new object();

		/// <summary>
		/// The compiled entry filter
		/// </summary>
		private RestEntryFilter compiled = null;

		public abstract string GetValue();

		/// <summary>
		/// Compiles the filter script
		/// </summary>
		private void Compile()
		{
			var script = GetValue();

			try
			{
				lock(this.compileLock)
				{
					// A blank script is replaced by "1 == 1", so an empty definition matches every
					// entry instead of failing to compile.
					this.compiled = new RestEntryFilter(Database.Model.Get(typeof(T), true), string.IsNullOrWhiteSpace(script) ? "1 == 1" : script);
				}
			}
			catch(Exception e)
			{
                // A compile failure logs the script and reaches the REST caller as a bad request
                // carrying the exception text.
                LogManager.Write(LogLevel.Error, "Script: {0}", script);

				throw new RestBadRequestException("Compiler error: {0}", e.ToString());
			}
		}

		protected void UpdateCompiled()
		{
			// Recompiles only when a filter was already built. Before the first Match nothing
			// happens, because Match compiles lazily from the current value.
			if(this.compiled != null)
				Compile();
		}

		/// <summary>
		/// Matches the specified entry.
		/// </summary>
		public bool Match(RestEntry data)
		{
			return Match(data, RestFilterFlags.Default);
		}

		public virtual bool Match(T data)
		{
			// Converts the object to an entry through the database model before matching.
			return Match(Database.Model.ToEntry(data));
		}

		/// <summary>
		/// Matches the specified entry.
		/// </summary>
		public bool Match(RestEntry data, RestFilterFlags flags)
		{
			// The field is read once. When it is still null, Compile runs and the newly assigned
			// field is used for the match.
			var compiled = this.compiled;
			
			if(compiled == null)
				Compile();

			return this.compiled.Match(data, flags);
		}
	}

	[RestResource]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public abstract class ScriptFilter<T> : Script<T> where T : class
	{
		/// <summary>
		/// The filters field
		/// </summary>
		private ScriptFilters filters = null;

		[RestProperty(Nullable=false, Required=true)]
		[JsonProperty()]
		public ScriptFilters Filters
		{
			get { return this.filters; }
			set
			{
				this.filters = value;
				UpdateCompiled();
			}
		}

		public string FiltersValue
		{
			get
			{
				return JsonSerializer.ToString(this.Filters, System.Contract);
			}
		}

		protected abstract string BuildCondition(ScriptFilterFilter filter);

		/// <summary>
		/// Construct property name. 
		/// If lower case then the property will be cast to lower case
		/// </summary>
		protected string GetProperty(string input, bool lower = false)
		{
			// With lower set, the input is wrapped; for example "Name" becomes "ToLower(Name)".
			return (lower == false) ? input : "ToLower(" + input + ")";
		}

		/// <summary>
		/// Construct condition
		/// </summary>
		protected string BuildCondition(string left, ScriptFilterOperator @operator, string right)
		{
			var condition = new StringBuilder(64);

			// Both sides are appended as given, so the right side must already be a literal or
			// quoted expression. For example, Equal with "Port" and "80" gives "Port == 80", and
			// StartsWith gives "STARTSWITH(Port,80)". Any operator not listed throws
			// ArgumentException.
			switch(@operator)
			{
				case ScriptFilterOperator.Equal:
					condition.Append(left);
					condition.Append(" == ");
					condition.Append(right);

					break;

				case ScriptFilterOperator.NotEqual:
					condition.Append(left);
					condition.Append(" != ");
					condition.Append(right);

					break;

				case ScriptFilterOperator.GreaterThan:
					condition.Append(left);
					condition.Append(" > ");
					condition.Append(right);

					break;

				case ScriptFilterOperator.LessThan:
					condition.Append(left);
					condition.Append(" < ");
					condition.Append(right);

					break;

				case ScriptFilterOperator.StartsWith:
					condition.Append("STARTSWITH(");
					condition.Append(left);
					condition.Append(',');
					condition.Append(right);
					condition.Append(')');

					break;

				case ScriptFilterOperator.EndsWith:
					condition.Append("ENDSWITH(");
					condition.Append(left);
					condition.Append(',');
					condition.Append(right);
					condition.Append(')');

					break;

				case ScriptFilterOperator.Contains:
				case ScriptFilterOperator.NotContains:
					// Negate
					if(@operator == ScriptFilterOperator.NotContains)
						condition.Append("!");

					// NotContains differs only by the leading '!', giving "!CONTAINS(left,right)".
					condition.Append("CONTAINS(");
					condition.Append(left);
					condition.Append(',');
					condition.Append(right);
					condition.Append(')');
                    break;

				default:
					throw new ArgumentException(string.Format("Operator '{0}' is not a valid filter operator", @operator));
			}

			return condition.ToString();
		}

		/// <summary>
		/// Construct condition
		/// </summary>
		protected string BuildCondition(string path, string property, ScriptFilterOperator @operator, string value, bool isString)
		{
			// Lower case compare

			if(isString)
				value = value == null ? null : value.ToLower();

			// The property is joined with a dot: path "Host" and property "Name" give "Host.Name".
			// For strings this becomes "ToLower(Host.Name)", compared with the lower-cased value,
			// so the match ignores case. The value is not quoted here.
			if (property != null)
				path += "." + property;

			string name = GetProperty(path, isString);

			return BuildCondition(name, @operator, value);
		}

		private string BuildConditionGroup(ScriptFilterSet filterSet, ScriptFilterSetOperator @operator)
		{
			// The operator passed in by GetValue joins the filters inside this set.
			var setOperator = @operator == ScriptFilterSetOperator.And ? " && " : " || ";

			var setScript = new StringBuilder(2048);

			foreach(var filter in filterSet.Filters)
			{
				var script = BuildCondition(filter);

				// Filters whose condition yields no text are skipped.
				if(string.IsNullOrEmpty(script))
					continue;

				// The first kept condition opens the outer parenthesis, and each later one is
				// preceded by the operator. Two conditions a and b under And give "((a) && (b))".
				if (setScript.Length > 0)
					setScript.Append(setOperator);
				else
					setScript.Append('(');

				setScript.Append('(');
				setScript.Append(script);
				setScript.Append(')');
			}

			if(setScript.Length > 0)
			{
				setScript.Append(')');

				return setScript.ToString();
			}
			else
			{
				// A set with no usable filter yields null, which GetValue skips.
				return null;
			}
		}

		/// <summary>
		/// Construct subnet check
		/// </summary>
		protected string BuildSubnetCheck(string property, string subnet, string network)
		{
			// Network and subnet are escaped and joined with a slash inside a quoted string.
			// Property "Addr", network "N" and subnet "S" give ISINSUBNET(Addr, "N/S"). The
			// property is never lower-cased.
			var condition = new StringBuilder();
			condition.Append("ISINSUBNET(");
			condition.Append(this.GetProperty(property, false));
			condition.Append(", \"");
			condition.Append(RestEntryFilter.EscapeString(network));
			condition.Append("/");
			condition.Append(RestEntryFilter.EscapeString(subnet));
			condition.Append("\")");

			return condition.ToString();
		}

		public override string GetValue()
		{
			if (this.Filters == null)
				return "1 == 1";

			// Sets are joined with the same top-level operator used inside each set. Under Or, a
			// set with a and b plus a set with c give "((a) || (b)) || ((c))".
			var groupOperator = this.Filters.Operator == ScriptFilterSetOperator.And ? " && " : " || ";

			var script = new StringBuilder(4096);

			foreach(var set in this.Filters.Sets)
			{
				var filterScript = BuildConditionGroup(set, this.Filters.Operator);

				if(!string.IsNullOrEmpty(filterScript))
				{
					if (script.Length > 0)
						script.Append(groupOperator);

					script.Append(filterScript);
				}
			}

			// If every set is empty or yields nothing, the match-all expression is returned.
			if (script.Length <= 0)
				return "1 == 1";

			return script.ToString();
		}

		public ScriptFilter()
		{
		}

		public ScriptFilter(string filter)
		{
			// The JSON text is parsed with the System contract. Setting Filters here does not
			// compile, since no filter has been compiled yet.
			this.Filters = Galdezo.Json.JsonSerializer.FromString<ScriptFilters>(filter, System.Contract);
		}

		public ScriptFilter(ScriptFilters filters)
		{
			this.Filters = filters;
		}
	}

	[RestResource()]
	[JsonObject(MemberSerialization=MemberSerialization.OptOut)]
	public class ScriptFilterFilter
	{
		[RestProperty(Required=true, Nullable=false)]
		public string Type { get; set; }

		[RestProperty()]
		public ScriptFilterOperator Operator { get; set; }

		[RestProperty()]
		public string Value { get; set; }

		/// <summary>
		/// Read from JSON but left out when writing.
		/// </summary>
		[RestProperty()]
		[JsonProperty(Ignore=IgnoreCondition.WhenWriting)]
		public string Description { get; set; }

		[RestProperty()]
		public Dictionary<string, object> Settings { get; set; }
	}

	[RestResource()]
	[JsonObject(MemberSerialization=MemberSerialization.OptOut)]
	public class ScriptFilterSet
	{
		[RestProperty(Nullable=false)]
		public ScriptFilterFilter[] Filters { get; set; } = new ScriptFilterFilter[] {};
	}

	[RestResource()]
	[JsonObject(MemberSerialization=MemberSerialization.OptOut)]
	public class ScriptFilters
	{
		[RestProperty()]
		public ScriptFilterSetOperator Operator { get; set; }

		[RestProperty(Nullable=false)]
		public ScriptFilterSet[] Sets { get; set; } = new ScriptFilterSet[] {};
	}

	[RestResource()]
	[JsonObject(MemberSerialization=MemberSerialization.OptIn)]
	public abstract class ScriptValue<T> : Script<T> where T : class
	{
		[RestProperty()]
		[JsonProperty]
		public string Value
		{
			get { return this.value; }
			set
			{
				this.value = value;
				UpdateCompiled();
			}
		}

		public override string GetValue()
		{
			return Value;
		}

		/// <summary>
		/// The value field
		/// </summary>
		private string value = "1 == 1";

		public ScriptValue()
		{
		}

		public ScriptValue(string value)
		{
			// The field is reset before assigning through the property. The setter finds no
			// compiled filter yet, so nothing compiles here.
			this.value = "1 == 1";
			this.Value = value;
		}
	}
}
