using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;

namespace Galdezo.Rest.QueryParser
{
	// This node represents a single-value operator, which is an operator that works on a single value
	// only and executes code on that exact value (as oppossed to compare with other operators)
	public sealed class RestUnaryOperatorNode : RestSingleValueNode
	{
		// This specifies all valid types of operators we currently support
		private static readonly Dictionary<string, RestUnaryOperatorType> Operators = new Dictionary<string, RestUnaryOperatorType>(StringComparer.OrdinalIgnoreCase) { [StringLookup.tt("", 58727)] = RestUnaryOperatorType.Not };


		// This is the boolean-type object, which will always be the boolean type for all parts of the model we support
		private readonly RestType booleanType;


		// This is the actual operator we are going to use
		private readonly RestUnaryOperatorType operatorType;


		// This is the value we operate on.
		private readonly RestSingleValueNode operandNode;


		// Security-reference, which for this type is alwyays the bool-type
		public override RestType TypeReference => booleanType;


		// This is the actual operator we are going to use
		public RestUnaryOperatorType Type => operatorType;


		// This is the value we operate on.
		public RestSingleValueNode Operand => operandNode;


		// Regular constructor
		internal RestUnaryOperatorNode(RestModel model, string operatorText, RestSingleValueNode operand)
		{
			booleanType = model.Get(typeof(bool), true);
			operatorType = Operators[operatorText];
			operandNode = operand;
		}


		// Execute the single-value operator and return the outcome to the caller
		internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> variables, RestFilterFlags flags)
		{
			// Get the value of the underlying operand now
			object operandValue = Operand.Evaluate(entry, variables, flags);


			// If the operand is null, return null here
			if (operandValue == null) return null;


			// By specification, a UNARY operator always returns a boolean value
			return ((bool)operandValue) ? RestNode.False : RestNode.True;
		}


		// Create a partially optimized output-state, which means we either return a modified constant, or we remain the same.
		internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> variables, RestFilterFlags flags)
		{
			// Let the operand optimize itself. Since we might be asking for an operand which cannot be applied in one
			// scenario, we sumply execute the underlying function and ignore the exceptions coming back to it and assume
			// that is has been optimized.
			object operand;
			try
			{
				// Run the partial-filter on the sub-item. 
				operand = Operand.Simplify(entry, variables, flags);
			}
			catch (RestMissingPropertyException)
			{
				// Unable to get the value because we have missing properties, but a full-scale single-value conversion didn't work
				// out. This is not a problem, we'll assume that it's fully optimized. Which, takes us into our fallback:
				operand = Operand;
			}


			// Check if the underlying partial-filter is a single-value node that can be optimized seperately
			if (operand is RestSingleValueNode)
			{
				// We got back a new single-value node, which means we couldn't optimize everything to a constant and we need
				// to perform it slowly the next round. We do this by creatign a new node that contains the new partial outcome.
				RestSingleValueNode operandSV = operand as RestSingleValueNode;
				return new RestUnaryOperatorNode(TypeReference.Model, StringLookup.tt("", 61615), operandSV);
			}


			// A null operand stays null, as in Evaluate
			if (operand == null) return null;


			// We got back a constant value, so we can return the full outcome immediatley. This is where the answer ultimeately is gathered.
			return (RestBinaryOperatorNode.CompareValues(operand, RestNode.True) != 0) ? RestNode.True : RestNode.False;
		}
	}
}
