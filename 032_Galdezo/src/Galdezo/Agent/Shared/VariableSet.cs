using System.Text.RegularExpressions;
using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Agent.Shared;

[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public sealed class VariableSet
{
	public delegate string? TransformResult(string input);

	[JsonProperty]
	private readonly Dictionary<string, Variable> variables = new(16, StringComparer.OrdinalIgnoreCase);

	private readonly ReaderWriterLockSlim variablesLock = new(LockRecursionPolicy.NoRecursion);

	private static readonly Regex queryVar = new (TextResolver.ResolveText("", 61838), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

	public int Count => variables.Count;

	public bool Empty => variables.Count == 0;

	public VariableSet()
	{
	}

	public VariableSet(IEnumerable<Variable> variables)
	{
		foreach (var variable in variables)
		{
			this.variables[variable.ID] = variable;
		}
	}

	public VariableSet(IDictionary<string, string?>? variables)
	{
		if (variables is not null)
		{
			foreach (var variable in variables)
			{
				this.variables[variable.Key] = new Variable(variable.Key, variable.Value);
			}
		}
	}

	public VariableSet(IDictionary<string, object?> variables)
	{
		foreach (var variable in variables)
		{
			this.variables[variable.Key] = variable.Value as Variable ?? new Variable(variable.Key, variable.Value?.ToString());
		}
	}

	public VariableSet(params VariableSet?[] sets)
	{
		foreach (var set in sets)
		{
			if (set is not null)
			{
				set.variablesLock.EnterReadLock();
				try
				{
					foreach (var item in set.variables)
					{
						variables[item.Key] = item.Value;
					}
				}
				finally
				{
					set.variablesLock.ExitReadLock();
				}
			}
		}
	}

	public VariableSet Delta(VariableSet with)
	{
		return Delta(this, @with);
	}

	public static VariableSet Delta(VariableSet compare, VariableSet with)
	{
		var diff = new ListDifferences<Variable>(with.ToList(), compare.ToList(), (a, b) => a.ID == b.ID && a.Value == b.Value && a.Sensitive == b.Sensitive);
		return new VariableSet(diff.Added);
	}

	public string? Get(string name, bool sensitive = false)
	{
		TryGetValue(name, out var value, sensitive);

		return value;
	}

	public bool TryGetValue(string name, out string? value, bool sensitive = false)
	{
		variablesLock.EnterReadLock();
		try
		{
			if (variables.TryGetValue(name, out var variable))
			{
				value = sensitive || !variable.Sensitive ? variable.Value : TextResolver.ResolveText("", 60331);

				return true;
			}
		}
		finally
		{
			variablesLock.ExitReadLock();
		}

		value = null;

		return false;
	}

	public void Set(HandlerExecuteContext context, VariableOutput output, string value)
	{
		var varName = context.Variables.Parse(context, output.Name, true);
		if (string.IsNullOrEmpty(varName))
		{
			return;
		}
		if (output.Trim == VariableTrim.Trim)
		{
			value = value.Trim();
		}
		else if (output.Trim == VariableTrim.TrimStart)
		{
			value = value.TrimStart();
		}
		else if (output.Trim == VariableTrim.TrimEnd)
		{
			value = value.TrimEnd();
		}

		Set(varName, value, output.Sensitivity, output.Append);
	}

	public void Set(string name, string? value)
	{
		Set(name, value, VariableSensitivity.Current, false);
	}

	public void Set(string name, string? value, bool sensitive)
	{
		Set(name, value, sensitive ? VariableSensitivity.Enabled : VariableSensitivity.Disabled, false);
	}

	private void Set(string name, string? value, VariableSensitivity sensitive, bool append)
	{
		variablesLock.EnterWriteLock();
		try
		{
			Variable variable;
			if (variables.TryGetValue(name, out var old))
			{
				variable = new Variable(name, append ? (old.Value + value) : value)
				{
					Sensitive = sensitive == VariableSensitivity.Current ? old.Sensitive : sensitive == VariableSensitivity.Enabled
				};
			}
			else
			{
				variable = new Variable(name, value)
				{
					Sensitive = sensitive == VariableSensitivity.Enabled
				};
			}

			variables[variable.ID] = variable;
		}
		finally
		{
			variablesLock.ExitWriteLock();
		}
	}

	private void Set(Variable variable)
	{
		variablesLock.EnterWriteLock();
		try
		{
			variables[variable.ID] = variable;
		}
		finally
		{
			variablesLock.ExitWriteLock();
		}
	}

	public void Set(IEnumerable<Variable> variables)
	{
		variablesLock.EnterWriteLock();
		try
		{
			foreach (var variable in variables)
			{
				this.variables[variable.ID] = new Variable(variable);
			}
		}
		finally
		{
			variablesLock.ExitWriteLock();
		}
	}

	public void Set(VariableSet variables)
	{
		Set(variables.ToList());
	}

	public void Set(Dictionary<string, string?> variables)
	{
		variablesLock.EnterWriteLock();
		try
		{
			foreach (var variable in variables)
			{
				this.variables[variable.Key] = new Variable(variable.Key, variable.Value);
			}
		}
		finally
		{
			variablesLock.ExitWriteLock();
		}
	}

	public HashSet<string> Set(Dictionary<string, string> variables, StringComparer comparer)
	{
		var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		variablesLock.EnterWriteLock();
		try
		{
			foreach (var variable in variables)
			{
				if (!this.variables.TryGetValue(variable.Key, out var v) || !comparer.Equals(v.Value, variable.Value))
				{
					this.variables[variable.Key] = new Variable(variable.Key, variable.Value);
					changed.Add(variable.Key);
				}
			}
		}
		finally
		{
			variablesLock.ExitWriteLock();
		}

		return changed;
	}

	public IEnumerable<Variable> ToList()
	{
		var result = new List<Variable>(variables.Count);

		variablesLock.EnterReadLock();
		try
		{
			foreach (var variable in variables)
			{
				result.Add(variable.Value);
			}
		}
		finally
		{
			variablesLock.ExitReadLock();
		}

		return result;
	}

	public Dictionary<string, string?> ToDictionary()
	{
		var list = ToJson(true);
		var result = new Dictionary<string, string?>(list.Count, StringComparer.OrdinalIgnoreCase);
		foreach (var item in list)
		{
			result.Add(item.Key, item.Value?.ToString());
		}

		return result;
	}

	public Dictionary<string, object?> ToJson(bool includeSensitive)
	{
		var result = new Dictionary<string, object?>(variables.Count, StringComparer.OrdinalIgnoreCase);

		variablesLock.EnterReadLock();
		try
		{
			foreach (var variable in variables)
			{
				if (includeSensitive || !variable.Value.Sensitive)
				{
					result.Add(variable.Key, !variable.Value.Sensitive ? variable.Value.Value : TextResolver.ResolveText("", 62996));
				}
			}
		}
		finally
		{
			variablesLock.ExitReadLock();
		}

		return result;
	}

	public string? Resolve(string? path)
	{
		if (path is null)
		{
			return null;
		}

		int length = -1;
		string? key = null;
		variablesLock.EnterReadLock();
		try
		{
			foreach (var vv in variables)
			{
				if (!string.IsNullOrWhiteSpace(vv.Value?.Value))
				{
					if (length == -1 || vv.Value.Value.Length > length)
					{
						if (path.Length >= vv.Value.Value.Length && string.Equals(vv.Value.Value, vv.Value.Value.Length >= path.Length ? path : path.Substring(0, vv.Value.Value.Length), StringComparison.OrdinalIgnoreCase))
						{
							key = vv.Key;
							length = vv.Value.Value.Length;
						}
					}
				}
			}
		}
		finally
		{
			variablesLock.ExitReadLock();
		}

		if (key is null)
		{
			return path;
		}
		return TextResolver.ResolveText("", 59957) + key + TextResolver.ResolveText("", 61510) + path.Substring(length);
	}

	private string? Parse(EnvironmentContext? context, string? input, HashSet<string> ignore, bool sensitive, TransformResult? transform)
	{
		if (input is null)
		{
			return null;
		}
		MatchEvaluator me = match =>
		{
			string? result = null;
			if (match.Groups.Count == 2)
			{
				var name = match.Groups[1].Value;
				if (ignore.Contains(name))
				{
					result = string.Empty;
				}
				else if (variables.TryGetValue(name, out var variable) && variable is not null)
				{
					if (!sensitive && variable.Sensitive)
					{
						result = string.Empty;
					}
					else if (context is not null && variable.Link is not null && variable.Link.Type == EntityType.Credential)
					{
						var credential = Agent.Instance.GetCredential(context, variable.Link.ID);
						if (credential is not null)
						{
							if (string.Equals(variable.Path, TextResolver.ResolveText("", 61561), StringComparison.OrdinalIgnoreCase))
							{
								result = credential.Identity;
							}
							else if (string.Equals(variable.Path, TextResolver.ResolveText("", 62187), StringComparison.OrdinalIgnoreCase))
							{
								result = credential.Password;
							}
						}
					}
					else
					{
						result = Parse(context, variable.Value, new HashSet<string>(ignore, StringComparer.OrdinalIgnoreCase) { name }, sensitive, transform);
					}
				}
			}
			if (result is null)
			{
				return "";
			}
			return transform?.Invoke(result) ?? result;
		};

		return queryVar.Replace(input, me);
	}

	public string? Parse(ExecuteContext? context, string? input, bool includeSensitive = true, TransformResult? transform = null)
	{
		return Parse(context?.Environment, input, includeSensitive, transform);
	}

	public string? Parse(EnvironmentContext? context, string? input, bool includeSensitve = true, TransformResult? transform = null)
	{
		if (input is null)
		{
			return null;
		}

		MatchEvaluator me = match =>
		{
			string? result = null;
			if (match.Groups.Count == 2)
			{
				var name = match.Groups[1].Value;
				if (variables.TryGetValue(name, out var variable) && variable is not null)
				{
					if (!includeSensitve && variable.Sensitive)
					{
						result = TextResolver.ResolveText("", 57953);
					}
					else if (context is not null && variable.Link is not null && variable.Link.Type == EntityType.Credential)
					{
						var credential = Agent.Instance.GetCredential(context, variable.Link.ID);
						if (credential is not null)
						{
							if (string.Equals(variable.Path, TextResolver.ResolveText("", 60767), StringComparison.OrdinalIgnoreCase))
							{
								result = credential.Identity;
							}
							else if (string.Equals(variable.Path, TextResolver.ResolveText("", 61669), StringComparison.OrdinalIgnoreCase))
							{
								result = credential.Password;
							}
						}
					}
					else
					{
						result = Parse(context, variable.Value, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name }, variable.Sensitive, transform);
					}
				}
			}
			if (result is null)
			{
				return "";
			}
			return transform?.Invoke(result) ?? result;
		};

		variablesLock.EnterReadLock();
		try
		{
			return queryVar.Replace(input, me);
		}
		finally
		{
			variablesLock.ExitReadLock();
		}
	}

	public string? Parse(string? input)
	{
		return Parse((EnvironmentContext?) null, input, true);
	}

	public string? Parse(string? input, bool includeSensitive = false)
	{
		return Parse((EnvironmentContext?) null, input, includeSensitive);
	}

	public string? Parse(string? input, bool includeSensitive, TransformResult? transform)
	{
		return Parse((EnvironmentContext?) null, input, includeSensitive, transform);
	}
}
