using Galdezo.Common;
using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Galdezo.Rest.QueryParser
{
	// This class represents a function.
	public sealed class RestSingleValueFunctionNode : RestSingleValueNode
	{
		// These are the parameters that were given to the function.
		private readonly RestNode[] functionParameters;


		// This is the name of the function as typed in by the user.
		private readonly string functionName;


		// Longest time a regular expression from a filter may take to match a single value.
		private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(1);


		// Used for permission checking (but not for this function node, all nodes are always allowed)
		public override RestType TypeReference => null;


		// This is the name of the function. It contains the function-name the user typed in (doesn't need to be unique, since there are overloads)
		public string Name => functionName;


		// These are the parameters that were given to the function. Some functions have no parameters. Some a single one. Some multiple.
		public RestNode[] Parameters => functionParameters;


		// Constructor for this class
		internal RestSingleValueFunctionNode(string name, params RestNode[] parameters)
		{
			functionName = name;
			functionParameters = parameters;
		}

		// == Functions that allow for a 'Filter' implementation ==

		// This function runs the function on the given 'parameters'.
		internal int MeasureLength(string str)
		{
			// Count the number of characters in the string itself using the 'Length' attribute on the string itself.
			if (str == null) return 0;
			return str.Length;
		}


		// This function uses the parameters and converts them to lower-case
		internal string ToLowerCase(string str)
		{
			// Convert the string 'self' to a lower-case version.
			return str?.ToLower();
		}


		// This function uses the parameters and converts them to upper-case
		internal string ToUpperCase(string str)
		{
			// Convert the string 'self' to an upper-case version.
			return str?.ToUpper();
		}


		// This function trims off all whitespaces on both sides.
		internal string TrimText(string str)
		{
			// Trim all white-spaces from the string on both sides that are not really visible on output.
			return str?.Trim();
		}


		// This function allows the concatentation of two strings into one.
		internal string ConcatText(string str1, string str2)
		{
			// Simple concatenation of two
			return str1 + str2;
		}


		// This function returns 'True' if 'self' starts with 'str2.
		internal bool StartsWithText(string str1, string str2)
		{
			// If the objcts are sutable for retrieving, we use 'StartsWith' to gather the outcome with the given case-sires.
			if (str1 == null) return false;
			return str1.StartsWith(str2, StringComparison.InvariantCulture);
		}


		// This function returns 'True' if 'self' ends with 'str2.
		internal bool EndsWithText(string str1, string str2)
		{
			// If the objcts are sutable for retrieving, we use 'EndsWith' to gather the outcome with the given case-sires.
			if (str1 == null) return false;
			return str1.EndsWith(str2, StringComparison.InvariantCulture);
		}


		// Basic contains
		internal bool Contains(string str1, string str2)
		{
			if (str1 == null) return false;
			return str1.Contains(str2);
		}


		// This function returns the index-position of string 'str2' IN 'str1'.
		internal int IndexOfText(string str1, string str2)
		{
			// The "IndexOf" function is the basic function the computer has internally, so we can gather this information with sheer case-sensitive power.
			if (str1 == null) return -1;
			return str1.IndexOf(str2, StringComparison.InvariantCulture);
		}


		// This function returns the sub-string of 'str' that start by the 'idx' position.
		internal string SubstringFrom(string str, int idx)
		{
			// The "Substring" functionality is the basic functiuonality the computer has internally, so we can gather this information with sheer case-sensitive power.
			return str?.Substring(idx);
		}


		// This function returns the sub-string of 'str' that start by the 'idx' position (and is of 'len' length).
		internal string SubstringRange(string str, int idx, int len)
		{
			// The "Substring" functionality is the basic functiuonality the computer has internally, so we can gather this information with sheer case-sensitive power.
			return str?.Substring(idx, len);
		}


		// This functino converts the given 'self' (which should be a RestEntry) to another type of object.
		internal RestEntry CastEntry(RestEntry entry, string typeName)
		{
			// We do this by executing the underlying '.Cast()' function. Please refer to this function for more details.
			return entry?.Cast(typeName);
		}


		// Check if the given value is of a certain type.
		internal bool IsOfEntryType(RestEntry entry, string typeName)
		{
			// We do this by executing the underlying '.IsOf()' function. Please refer to this function for more details.
			return (entry != null) && entry.IsOf(typeName);
		}


		// This function is used to compare an IP-adress (ipaddress) against a range of IP-addresses, returning true in the case
		// that the given IP-address falls within that range of IP-addresses.
		internal bool IpAddressMatches(string str1, string str2, string str3)
		{
			// Convert the input-strings to actual values using IPAddress.PARSE. Note that we don't throw any exceptions here, which is fine.
			// In the case that the above conversion fail, we assume out an invalide IP-address, which means it cannot possibly fall within the 
			// range of valid IP-addresses - both methods should return FALSE.
			IPAddress address1;
			if ((str1 == null) || !IPAddress.TryParse(str1, out address1))
			{
				// Return FALSE for something that doesn't even parse as an IP-address.
				return false;
			}


			// Gather the first IP-address in the range by IP-address-parsing it. Instead, we do throw an exception in this case as passing an invalid 2nd parameter
			// is certainly a programming (or user-error) and no default behavior can sanely be expected.
			IPAddress address2;
			if (!IPAddress.TryParse(str2, out address2))
			{
				throw new RestBadRequestException(Texts.ventilator_invalid_ipaddress_for_range_are_1, str2);
			}

			// Gather the last IP-address in the range by IP-address-parsing it. Instead, we do throw an exception in this case as passing an invalid 3rd parameter
			// is certainly a programming (or user-error) and no default behavior can sanely be expected.
			IPAddress address3;
			if (!IPAddress.TryParse(str3, out address3))
			{
				throw new RestBadRequestException(Texts.ventilator_invalid_ipaddress_for_range_are_2, str3);
			}


			// Use the existing code with the IPAddressExtensions to gather the outcome of the 'Match' operation.
			return IPAddressExtensions.Match(address1, address2, address3);
		}


		// This function returns the difference between the given version-range and a specific version.
		internal int CompareVersions(string version, string versionRange)
		{
			// Try to parse the string containing a version-range. If the parse fails, we simply assume that the input-string
			// is not a valid version-range, which in turn means the outcome is always 1.
			VersionRange range;
			if ((version == null) || !VersionRange.TryParse(versionRange, out range))
			{
				// This is really not a valid range, so we return 1.
				return 1;
			}


			// We use the built-in CompareTo() function which is crafted exactly for this situation to gather the outcome. If the outcome
			// is 0, the value was within range. Otherwise we are either above or below the range, we simply return the outcome.
			return range.CompareTo(version);
		}


		// == Code used for individual execution ==

		// This function performs the operation by working on the values passed in and returning the ultimate value
		internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> variables, RestFilterFlags flags)
		{
			// Get all parameters and execute the parameters in ORDER to create an array with the inputs of the functions.
			object[] parameters = new object[functionParameters.Length];
			Type[] types = new Type[functionParameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				// Run the filter on the input-node itself to gather the outcome (so we can do constant-value optimization without having toi rewrite everything)
				parameters[i] = functionParameters[i].Evaluate(entry, variables, flags);
				types[i] = parameters[i]?.GetType();


				// Apply a few optimizations to the type. The outcome is the same as the input, but allows us to easier reason about the input-type.
				Type t = types[i];

				// Convert complex types that can be converted to strings to strings automagically for functions.
				if ((t != null) && (t.IsEnum || (t == typeof(IPAddress)) || (t == typeof(Version))))
				{
					parameters[i] = parameters[i].ToString();
					types[i] = typeof(string);
				}
			}


			// Match based on the name of the function.
			switch (Name)
			{
				case RestSpecifications.Function_Length:
				{
					// We currectly only support using this function as a single-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 1) || ((parameters[0] != null) && (types[0] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return MeasureLength((string)parameters[0]);
				}

				case RestSpecifications.Function_ToLower:
				{
					// We currectly only support using this function as a single-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 1) || ((parameters[0] != null) && (types[0] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return ToLowerCase((string)parameters[0]);
				}

				case RestSpecifications.Function_ToUpper:
				{
					// We currectly only support using this function as a single-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 1) || ((parameters[0] != null) && (types[0] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return ToUpperCase((string)parameters[0]);
				}

				case RestSpecifications.Function_Trim:
				{
					// We currectly only support using this function as a single-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 1) || ((parameters[0] != null) && (types[0] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return TrimText((string)parameters[0]);
				}

				case RestSpecifications.Function_Concat:
				{
					// We currectly only support using this function as a two-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 2) || ((parameters[0] != null) && (types[0] != typeof(string))) || ((parameters[1] != null) && (types[1] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return ConcatText((string)parameters[0], (string)parameters[1]);
				}

				case RestSpecifications.Function_StartsWith:
				{
					// We currectly only support using this function as a two-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 2) || ((parameters[0] != null) && (types[0] != typeof(string))) || ((parameters[1] != null) && (types[1] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return StartsWithText((string)parameters[0], (string)parameters[1]) ? RestNode.True : RestNode.False;
				}

				case RestSpecifications.Function_EndsWith:
				{
					// We currectly only support using this function as a two-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 2) || ((parameters[0] != null) && (types[0] != typeof(string))) || ((parameters[1] != null) && (types[1] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return EndsWithText((string)parameters[0], (string)parameters[1]) ? RestNode.True : RestNode.False;
				}

				case RestSpecifications.Function_Contains:
				{
					if ((parameters.Length != 2) || (parameters[1] != null) && (types[1] != typeof(string))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return Contains(parameters[0]?.ToString(), (string)parameters[1]) ? RestNode.True : RestNode.False;
				}

				case RestSpecifications.Function_IndexOf:
				{
					// We currectly only support using this function as a two-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length != 2) || ((parameters[0] != null) && (types[0] != typeof(string))) || ((parameters[1] != null) && (types[1] != typeof(string)))) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return (long)IndexOfText((string)parameters[0], (string)parameters[1]);
				}

				case RestSpecifications.Function_Substring:
				{
					// We currectly only support using this function as a two- or three-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length == 2) && ((parameters[0] == null) || (types[0] == typeof(string))) && (types[1] == typeof(long))) return SubstringFrom((string)parameters[0], Convert.ToInt32(parameters[1]));
					if ((parameters.Length == 3) && ((parameters[0] == null) || (types[0] == typeof(string))) && (types[1] == typeof(long)) && (types[2] == typeof(long))) return SubstringRange((string)parameters[0], Convert.ToInt32(parameters[1]), Convert.ToInt32(parameters[2]));
					throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
				}

				case RestSpecifications.Function_Cast:
				{
					// This is only possible on entries and only with a 'string' parameter
					if ((parameters.Length == 1) && (types[0] == typeof(string))) return CastEntry(entry, (string)parameters[0]);
					if ((parameters.Length == 2) && ((parameters[0] == null) || (parameters[0] is RestEntry)) && (types[1] == typeof(string))) return CastEntry(parameters[0] as RestEntry, (string)parameters[1]);
					throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
				}

				case RestSpecifications.Function_IsOf:
				{
					// This is only possible on entries and only with a 'string' parameter
					if ((parameters.Length == 1) && (types[0] == typeof(string))) return IsOfEntryType(entry, (string)parameters[0]) ? RestNode.True : RestNode.False;
					if ((parameters.Length == 2) && ((parameters[0] == null) || (parameters[0] is RestEntry)) && (types[1] == typeof(string))) return IsOfEntryType(parameters[0] as RestEntry, (string)parameters[1]) ? RestNode.True : RestNode.False;
					throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
				}

				case RestSpecifications.Function_IpAddress:
				{
					// Check that we get exactly 3 parameters, and the all fit the specification (which currently translates to 'string')
					if (parameters.Length != 3) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return IpAddressMatches(parameters[0]?.ToString(), parameters[1].ToString(), parameters[2].ToString()) ? RestNode.True : RestNode.False;
				}

				case RestSpecifications.Function_VersionCompare:
				{
					// Check that we get exactly 2 parameters, and the all fit the specification (which currently translates to 'string')
					if (parameters.Length != 2) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return CompareVersions(parameters[0]?.ToString(), parameters[1].ToString());
				}

				case RestSpecifications.Function_VersionInRange:
				{
					// Check that we get exactly 2 parameters, and the all fit the specification (which currently translates to 'string')
					if (parameters.Length != 2) throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
					return CompareVersions(parameters[0]?.ToString(), parameters[1].ToString()) == 0;
				}

				case RestSpecifications.Function_RegularExpressions:
				{
					// We currectly only support using this function as a two-parameter function for strings. If the parameters don't
					// align with this expectation, we throw a highly-descriptive exception to the caller.
					if ((parameters.Length == 2) && (parameters[1] != null) &&  (types[1] == typeof(string))) return (parameters[0] != null) && Regex.IsMatch(parameters[0].ToString(), parameters[1].ToString(), RegexOptions.None, RegexMatchTimeout);
					throw new RestBadRequestException(Texts.filter_functionbadparameterscount_0_forfunction_1, Name);
				}

				// We don't understand the given command, this is an error by the caller.
				default: throw new RestBadRequestException(Texts.ventilator_unsupported_function_type_0, Name);
			}
		}


		// Create a partially optimized output-state. Only the type-check function can be resolved up front, all others remain as they are.
		internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> variables, RestFilterFlags flags)
		{
			// Gather the values of all parameters in order, converting complex types that can be represented as strings.
			object[] parameters = new object[functionParameters.Length];
			Type[] types = new Type[functionParameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				parameters[i] = functionParameters[i].Evaluate(entry, variables, flags);
				types[i] = parameters[i]?.GetType();

				Type t = types[i];
				if ((t == typeof(IPAddress)) || (t == typeof(Version)))
				{
					parameters[i] = parameters[i].ToString();
					types[i] = typeof(string);
				}
			}


			// Only the type-check can be decided now: an exact match is always true, a type that can never match is always false.
			if (Name == StringLookup.tt("", 57432))
			{
				if ((parameters.Length == 1) && (types[0] == typeof(string)))
				{
					if (entry.Is((string)parameters[0])) return RestNode.True;
					if (!entry.IsOf((string)parameters[0])) return RestNode.False;
					return this;
				}

				if ((parameters.Length == 2) && ((parameters[0] == null) || (parameters[0] is RestEntry)) && (types[1] == typeof(string)))
				{
					RestEntry sourceEntry = parameters[0] as RestEntry;
					if (sourceEntry == null) return this;
					if (sourceEntry.Is((string)parameters[1])) return RestNode.True;
					if (!sourceEntry.IsOf((string)parameters[1])) return RestNode.False;
					return this;
				}

				return this;
			}

			return this;
		}
	}
}
