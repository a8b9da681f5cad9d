/*
 * Holds named variables, with names matched without regard to case, and expands ${name}
 * placeholders in text from them. The Set overloads add entries either as plain strings wrapped in
 * VariableStatic or as existing Variable objects, and a later write to a name replaces the earlier
 * one. The public Parse replaces each placeholder, and static values are expanded again through
 * the private Parse, which tracks the names already on the current path so that a reference cycle
 * ends in an empty string. Dynamic variables are evaluated against the EnvironmentContext and
 * inserted without further expansion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Galdezo.Server.BLL
{
	public class VariableSet : IEnumerable<Variable>
	{
		public int Count { get { return variables.Count; } }

		/// <summary>
		/// Names may contain only letters, digits, underscores and hyphens, so a placeholder such
		/// as ${a.b} does not match and stays in the text as written.
		/// </summary>
		static readonly private Regex regexVariable = new Regex("\\$\\{([a-z0-9_-]+)\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		readonly private Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);

		public VariableSet(IDictionary<string, object> variables)
		{
			Set(variables);
		}

		public VariableSet()
		{

		}

		public VariableSet(VariableSet variableSet)
		{
			variables = new Dictionary<string, Variable>(variableSet.variables, StringComparer.OrdinalIgnoreCase);
		}

		public void Set(string name, string value)
		{
			variables[name] = new VariableStatic() { ID = name, Value = value };
		}

		public void Set(IDictionary<string, object> variables)
		{
			foreach ( KeyValuePair<string,object> variable in variables)
			{
				this.variables[variable.Key] = new VariableStatic() { ID = variable.Key, Value = variable.Value?.ToString() };
			}
		}

		public void Set(IEnumerable<Variable> variables)
		{
			foreach( Variable variable in variables )
			{
				// Inherited variables are skipped, so only the caller's own definitions overwrite
				// names already present.
				if (variable.Inherited)
					continue;

				this.variables[variable.ID] = variable;
			}
		}

		/// <summary>
		/// Handles nested expansion only; unlike the public overload, a hidden sensitive value or a
		/// name already in visited becomes an empty string. Example: with a=${b} and b=${a},
		/// parsing ${a} expands a, then b with visited {a}, then meets a again and yields an empty
		/// string.
		/// </summary>
		private string Parse(EnvironmentContext context, string value, HashSet<string> visited, bool includeSensitive)
		{
			MatchEvaluator matchEvaluator = (match) =>
			{
				if (match.Groups.Count == 2)
				{
					string name = match.Groups[1].Value;

					if (visited.Contains(name))
						return "";

					if (variables.TryGetValue(name, out Variable variable))
					{
						if (!includeSensitive && variable.Sensitive)
							return "";

						if (variable.Type == VariableType.Dynamic)
							return variable.GetValue(context);
						else
							return Parse(context, variable.GetValue(context), new HashSet<string>(visited, StringComparer.OrdinalIgnoreCase) { name }, includeSensitive);
					}
				}
				return "";
			};

			return regexVariable.Replace(value, matchEvaluator);
		}

		public string Parse(EnvironmentContext context, string input, bool includeSensitive = true)
		{
			if (input == null)
				return null;

			MatchEvaluator matchEvaluator = (match) =>
			{
				if (match.Groups.Count == 2)
				{
					string name = match.Groups[1].Value;

					if (variables.TryGetValue(name, out Variable variable))
					{
						// At the top level a hidden sensitive value is masked as *** rather than
						// dropped.
						if (!includeSensitive && variable.Sensitive)
							return "***";

						if (variable.Type == VariableType.Dynamic)
							return variable.GetValue(context);
						else
							return Parse(context, variable.GetValue(context), new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name }, variable.Sensitive);
					}
				}
				return "";
			};

			return regexVariable.Replace(input, matchEvaluator);
		}

		public string Parse(string input)
		{
			return Parse(EnvironmentContext.Current ?? EnvironmentContext.System, input, true);
		}

		public string Parse(string input, bool includeSensitive)
		{
			return Parse(EnvironmentContext.Current ?? EnvironmentContext.System, input, includeSensitive);
		}

		IEnumerator<Variable> IEnumerable<Variable>.GetEnumerator()
		{
			return variables.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return variables.Values.GetEnumerator();
		}
	}
}
