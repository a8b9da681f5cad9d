using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Galdezo.Rest.QueryParser
{
	// This class represents an "open-property" - a property that is currently not mapped to the model, but instead loose in the system
	// because we don't have the specification that tells us that this is a valid property.
	[DebuggerDisplay("{ToString()}")]
	public sealed class RestSingleValueOpenPropertyNode : RestSingleValueNode
	{
		// Source node of this property (NULL when this property is on the main entry root)
		private readonly RestSingleValueNode sourceNode;


		// Name of the open property
		private readonly string propertyName;


		// Type-reference (which is always empty for this node type and can never be used for permission checking)
		public override RestType TypeReference => null;


		// Source entry of this property, which will be set to NULL in the case that we are the root of
		// this chain. This is the case if we are on the main entry root.
		public RestSingleValueNode Source => sourceNode;


		// Name of the open property node itself
		public string Name => propertyName;


		// Constructor for the customer value nodes
		internal RestSingleValueOpenPropertyNode(RestSingleValueNode source, string name)
		{
			// Append the required members
			sourceNode = source;
			propertyName = name;
		}


		// This function performs the operation by working on the values passed in and returning the ultimate value
		internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> variables, RestFilterFlags flags)
		{
			// Sooo, the first point in line is to figure out the 'entry' that we work on. If we have no source, we work on the
			// initial input, otherwise we work on the 
			RestEntry sourceEntry = (Source != null) ? (Source.Evaluate(entry, variables, flags) as RestEntry) : entry;


			// We always get two outcomes, we either error out because the property doesn't exist, or we call the property
			// and return it's given value to the caller.
			RestProperty value = sourceEntry?[Name];


			// Check if the property is missing. If the property is missing, we need to flag this to the upper level, which
			// means we really just throw this exception and let the callee dealt with it. This is a notification, not an
			// error message.
			if ((value == null) && ((flags & RestFilterFlags.SkipMissingProperties) == RestFilterFlags.SkipMissingProperties))
			{
				// Throw the exception that tells the callee that they are meant to skip the value
				throw new RestMissingPropertyException();
			}


			// At this time, we have no cases where we don't execute. The question now is what we return.
			return value?.Value;
		}


		// Create a partially optimized output-state, which means we either return a modified constant, or we remain the same.
		internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> variables, RestFilterFlags flags)
		{
			// This is actually quite easy to determine: We are still open, so we return ourself and skip property errors if we come across
			// one situation like that. Things like that may very well be solved later on.
			return Evaluate(entry, variables, RestFilterFlags.SkipMissingProperties | flags);
		}


		// Overridden toString to support debuggability
		public override string ToString()
		{
			// Gather the source value
			RestSingleValueNode source = Source;


			// Setup the result where we assemble the output-value
			string result = string.Empty;
			if (source != null)
			{
				// Prepend
				result = source.ToString() + StringLookup.tt("", 58015) + result;
			}


			// Append the name of the property itself
			result = result + Name;
			return result;
		}
	}
}
