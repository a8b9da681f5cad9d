/*
 * Represents one binary operation in a parsed REST filter tree and computes it against an entry.
 * The constructor maps the operator text to an enum case and picks the result type. Evaluate
 * computes both operand subtrees, then does arithmetic through DoMath or logic and comparison
 * through CompareValues, returning the shared RestNode.True or False values or null. Simplify runs
 * the same fold ahead of time, keeping subtrees it cannot reduce, and returns this node, a reduced
 * subtree or a constant. Both comparison and arithmetic choose a common representation through
 * GetConvertType and UnifyType before converting the two values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Galdezo.Common;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
	/// <summary>
	/// REST syntax node manipulating two binary-operator-separated values.
	/// </summary>
	public sealed class RestBinaryOperatorNode : RestSingleValueNode
	{
		/// <summary>
		/// Map of operator strings to its enumeration analogues.
		/// </summary>
		private static readonly Dictionary<string, RestBinaryOperatorType> Operators = new Dictionary<string, RestBinaryOperatorType>(StringComparer.OrdinalIgnoreCase)
		{
			["or"] = RestBinaryOperatorType.Or,
			["and"] = RestBinaryOperatorType.And,
			["+"] = RestBinaryOperatorType.Addition,
			["-"] = RestBinaryOperatorType.Substract,
			["*"] = RestBinaryOperatorType.Multiply,
			["/"] = RestBinaryOperatorType.Divide,
			["%"] = RestBinaryOperatorType.Modulo,
			["eq"] = RestBinaryOperatorType.Equal,
			["ne"] = RestBinaryOperatorType.NotEqual,
			["gt"] = RestBinaryOperatorType.GreaterThan,
			["ge"] = RestBinaryOperatorType.GreaterEqual,
			["lt"] = RestBinaryOperatorType.LessThan,
			["le"] = RestBinaryOperatorType.LessEqual
		};

		/// <summary>
		/// Node return type. This type is computed in constructor.
		/// </summary>
		private readonly RestType typeRef;
		/// <summary>
		/// Type of binary operator used in this node.
		/// </summary>
		private readonly RestBinaryOperatorType type;
		/// <summary>
		/// Left side of operator expression.
		/// </summary>
		private readonly RestSingleValueNode left;
		/// <summary>
		/// Right side of operator expression.
		/// </summary>
		private readonly RestSingleValueNode right;

		/// <summary>
		/// Node return type.
		/// </summary>
		public override RestType TypeReference => typeRef;

		/// <summary>
		/// Type of binary operator used in this node.
		/// </summary>
		public RestBinaryOperatorType Type => type;

		/// <summary>
		/// Left side of operator expression.
		/// </summary>
		public RestSingleValueNode Left => left;

		/// <summary>
		/// Right side of operator expression.
		/// </summary>
		public RestSingleValueNode Right => right;

		/// <summary>
		/// Initialize a new instance of <see cref="RestBinaryOperatorNode"/> class.
		/// </summary>
		internal RestBinaryOperatorNode(RestModel model, string op, RestSingleValueNode left, RestSingleValueNode right)
		{
			// Lookup is case-insensitive, so "EQ" and "eq" both map to Equal; operator text not in
			// the table makes the dictionary indexer throw KeyNotFoundException.
			type = Operators[op];
			this.left = right;
			this.right = left;

			// Arithmetic operators take the type of the Left operand, so int + decimal is typed
			// like Left even though DoMath returns a decimal for it; every logical and comparison
			// operator is typed as the model's bool type.
			switch (Type)
			{
				case RestBinaryOperatorType.Addition:
				case RestBinaryOperatorType.Divide:
				case RestBinaryOperatorType.Multiply:
				case RestBinaryOperatorType.Substract:
				case RestBinaryOperatorType.Modulo:
					typeRef = Left.TypeReference;
					break;

				default:
					typeRef = model.Get(typeof(bool), true);
					break;
			}
		}

		/// <summary>
		/// Common representation that both operands are converted to before they are compared or
		/// combined arithmetically.
		/// </summary>
		private enum ConvertType
		{
			Boolean,
			Decimal,
			Numeric,
			String,
			DateTime,
			Version
		}

		/// <summary>
		/// The checks run in priority order, so int with double gives Decimal, int with string
		/// gives Numeric, bool with string gives Boolean, DateTime with string gives DateTime, and
		/// Version with string gives Version.
		/// </summary>
		private static ConvertType GetConvertType(Type left, Type right)
		{
			// Convert types to equivalent ones.
			ConvertType leftUnify = UnifyType(left);
			ConvertType rightUnify = UnifyType(right);

			// Same category on both sides is used directly, so for example two different
			// non-primitive types both compare as text.
			if (leftUnify == rightUnify)
				return leftUnify;

			// When being compared to string, enumeration should be treated as string, not number.
			if (left.IsEnum && rightUnify == ConvertType.String || right.IsEnum && leftUnify == ConvertType.String)
				return ConvertType.String;

			// Decimal outranks Numeric, so mixing an integer with a float or decimal keeps the
			// fraction instead of truncating it through Int64.
			if (leftUnify == ConvertType.Decimal || rightUnify == ConvertType.Decimal)
				return ConvertType.Decimal;

			if (leftUnify == ConvertType.Numeric || rightUnify == ConvertType.Numeric)
				return ConvertType.Numeric;

			if (leftUnify == ConvertType.Boolean || rightUnify == ConvertType.Boolean)
				return ConvertType.Boolean;

			// Attempt to compare DateTime to string - this may be due to JSON serialization
			// formatting date-like looking string into string containing ISO-8601 DateTime.
			if (leftUnify == ConvertType.DateTime && rightUnify == ConvertType.String || leftUnify == ConvertType.String && rightUnify == ConvertType.DateTime)
				return ConvertType.DateTime;

			// Check if either the left or the right of the query is a Version object.
			if(leftUnify == ConvertType.Version || rightUnify == ConvertType.Version)
				return ConvertType.Version;

			return ConvertType.String;
		}

		/// <summary>
		/// Convert type code to comparison type.
		/// </summary>
		private static ConvertType UnifyType(Type type)
		{
			// Enums report the TypeCode of their underlying integer type, so they unify to Numeric
			// here; the enum-against-string case is handled separately in GetConvertType.
			switch (System.Type.GetTypeCode(type))
			{
				case TypeCode.Boolean:
					return ConvertType.Boolean;

				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return ConvertType.Decimal;

				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
					return ConvertType.Numeric;

				case TypeCode.DateTime:
					return ConvertType.DateTime;

				// Object, Char, String, DBNull and Empty codes land here; only Version is singled
				// out, and everything else is treated as text.
				default:
					if (type == typeof(Version))
						return ConvertType.Version;

					return ConvertType.String;
			}
		}

		/// <summary>
		/// Compare two objects.
		/// </summary>
		internal static int CompareValues(object left, object right)
		{
			// null-safe comparison
			if (left == null)
			{
				// Nulls sort first: two nulls are equal and null is smaller than any value.
				if (right == null)
					return 0;

				return -1;
			}

			if (right == null)
				return 1;

			Type leftType = left.GetType();
			Type rightType = right.GetType();

			// For two values of the same runtime type, strings use ordinal comparison and other
			// IComparable types use their own CompareTo; a same-type value that is not IComparable
			// falls through to the conversion path below.
			if (leftType == rightType)
			{
				// If types are identical and type is a string
				// then a binary string comparison can be used instead
				// of generic object comparison.
				if (leftType == typeof(string))
					return string.CompareOrdinal(left.ToString(), right.ToString());

				if (left is IComparable comparable)
					return comparable.CompareTo(right);
			}

			// Mixed types go through a shared representation; for example 5 (int) against "7"
			// (string) gives Numeric, so "7" is parsed to 7 and the result is negative.
			ConvertType type = GetConvertType(leftType, rightType);

			try
			{
				// Only FormatException is caught; other conversion failures from Convert, such as
				// InvalidCastException or OverflowException, propagate to the caller.
				switch (type)
				{
					case ConvertType.String:
						return string.CompareOrdinal(left.ToString(), right.ToString());

					case ConvertType.Numeric:
						return Convert.ToInt64(left).CompareTo(Convert.ToInt64(right));

					case ConvertType.Decimal:
						return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));

					case ConvertType.Boolean:
						return Convert.ToBoolean(left).CompareTo(Convert.ToBoolean(right));

					case ConvertType.DateTime:
						return Convert.ToDateTime(left).CompareTo(Convert.ToDateTime(right));

					// When the Version is on the right, the call is made from the right value and
					// its sign negated, so the result still orders left against right.
					case ConvertType.Version:
						//Compare both objects based on the version.
						if (leftType == typeof(Version))
							return (left as Version).CompareToPartial(right.ToString());
						else if (rightType == typeof(Version))
							return -(right as Version).CompareToPartial(left.ToString());

						break;
				}
			}
			catch (FormatException)
			{
				// A value that cannot be parsed into the chosen representation, such as "abc"
				// against an int, is reported as smaller instead of throwing.
				return -1;
			}

			return -1;
		}

		/// <summary>
		/// Perform specific maths operation and return it's result.
		/// </summary>
		private object DoMath(RestBinaryOperatorType op, object left, object right)
		{
			// A null operand makes any arithmetic result null, so null + 1 is null.
			if (left == null || right == null)
				return null;

			// Only Decimal and Numeric are handled below; strings, booleans, dates and versions
			// get no arithmetic and the method returns null for them.
			ConvertType type = GetConvertType(left.GetType(), right.GetType());

			switch (type)
			{
				// Floats are converted to decimal first, so 0.1 + 0.2 is computed in decimal; a
				// zero divisor throws DivideByZeroException.
				case ConvertType.Decimal:
					switch (op)
					{
						case RestBinaryOperatorType.Addition:
							return Convert.ToDecimal(left) + Convert.ToDecimal(right);

						case RestBinaryOperatorType.Substract:
							return Convert.ToDecimal(left) - Convert.ToDecimal(right);

						case RestBinaryOperatorType.Multiply:
							return Convert.ToDecimal(left) * Convert.ToDecimal(right);

						case RestBinaryOperatorType.Divide:
							return Convert.ToDecimal(left) / Convert.ToDecimal(right);

						case RestBinaryOperatorType.Modulo:
							return Convert.ToDecimal(left) % Convert.ToDecimal(right);
					}
					break;

				// Integer operands are widened to Int64, so 7 / 2 yields 3 and 7 % 2 yields 1; a
				// zero divisor throws DivideByZeroException, and a UInt64 above long.MaxValue
				// makes Convert.ToInt64 throw OverflowException.
				case ConvertType.Numeric:
					switch (op)
					{
						case RestBinaryOperatorType.Addition:
							return Convert.ToInt64(left) + Convert.ToInt64(right);

						case RestBinaryOperatorType.Substract:
							return Convert.ToInt64(left) - Convert.ToInt64(right);

						case RestBinaryOperatorType.Multiply:
							return Convert.ToInt64(left) * Convert.ToInt64(right);

						case RestBinaryOperatorType.Divide:
							return Convert.ToInt64(left) / Convert.ToInt64(right);

						case RestBinaryOperatorType.Modulo:
							return Convert.ToInt64(left) % Convert.ToInt64(right);
					}
					break;
			}

			return null;
		}

		/// <summary>
		/// See <see cref="RestNode.Evaluate(RestEntry, Dictionary{string, RangeVariable}, RestFilterFlags)"/>.
		/// </summary>
		internal override object Evaluate(RestEntry item, Dictionary<string, RangeVariable> rangeImplicitVariables, RestFilterFlags flags)
		{
			// Both operands are always evaluated; there is no short-circuit for And or Or.
			object left, right;

			try
			{
				left = Left.Evaluate(item, rangeImplicitVariables, flags);
			}
			catch (RestMissingPropertyException)
			{
				// A missing property is tolerated only when SkipMissingProperties is set and the
				// operator is And or Or; the missing side then becomes True with
				// IncludeMissingProperties or False without it, so the flag fixes that side's
				// outcome. Every other case rethrows.
				if ((flags & RestFilterFlags.SkipMissingProperties) == RestFilterFlags.SkipMissingProperties)
				{
					// Do not redundantly evaluate if could be determined both ways from just one side.
					if (Type == RestBinaryOperatorType.And || Type == RestBinaryOperatorType.Or)
						left = (flags & RestFilterFlags.IncludeMissingProperties) == RestFilterFlags.IncludeMissingProperties ? True : False;
					else
						throw;
				}
				else
					throw;
			}

			try
			{
				right = Right.Evaluate(item, rangeImplicitVariables, flags);
			}
			catch (RestMissingPropertyException)
			{
				// Same rule as for the left operand.
				if ((flags & RestFilterFlags.SkipMissingProperties) == RestFilterFlags.SkipMissingProperties)
				{
					if (Type == RestBinaryOperatorType.And || Type == RestBinaryOperatorType.Or)
						right = (flags & RestFilterFlags.IncludeMissingProperties) == RestFilterFlags.IncludeMissingProperties ? True : False;
					else
						throw;
				}
				else
					throw;
			}

			switch (Type)
			{
				case RestBinaryOperatorType.Addition:
				case RestBinaryOperatorType.Substract:
				case RestBinaryOperatorType.Multiply:
				case RestBinaryOperatorType.Divide:
				case RestBinaryOperatorType.Modulo:
					return DoMath(Type, left, right);

				// Three-valued Or where null means unknown: true on either side wins even when the
				// other is null, false with null stays null, and two false values give False; a
				// non-null operand that is not bool makes the cast throw InvalidCastException.
				case RestBinaryOperatorType.Or:
					if (left == null)
					{
						if (right != null && ((bool)right) == true)
							return RestNode.True;

						return null;
					}

					if (right == null)
					{
						if (((bool)left) == true)
							return RestNode.True;

						return null;
					}

					if (((bool)left) == false && ((bool)right) == false)
						return RestNode.False;

					return RestNode.True;

				// Mirror of Or: false on either side wins over null, true with null stays null,
				// and only two true values give True.
				case RestBinaryOperatorType.And:
					if (left == null)
					{
						if (right != null && ((bool)right) == false)
							return RestNode.False;

						return null;
					}

					if (right == null)
					{
						if (((bool)left) == false)
							return RestNode.False;

						return null;
					}

					if (((bool)left) == false || ((bool)right) == false)
						return RestNode.False;

					return RestNode.True;

				// Comparisons always return True or False, never null, because CompareValues
				// orders null below any value; null eq null is True and null lt 5 is True.
				case RestBinaryOperatorType.Equal:
					if (CompareValues(left, right) == 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.NotEqual:
					if (CompareValues(left, right) != 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.GreaterEqual:
					if (CompareValues(left, right) >= 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.GreaterThan:
					if (CompareValues(left, right) > 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.LessEqual:
					if (CompareValues(left, right) <= 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.LessThan:
					if (CompareValues(left, right) < 0)
						return RestNode.True;

					return RestNode.False;
			}

			// Reached only for an enum value not covered by the cases above.
			throw new RestBadRequestException("Unsupported binary operator {0}.", Type);
		}

		/// <summary>
		/// See <see cref="RestNode.Simplify(RestEntry, Dictionary{string, RangeVariable}, RestFilterFlags)"/>.
		/// </summary>
		internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> rangeImplicitVariables, RestFilterFlags flags)
		{
			object left, right;

			try
			{
				// A child's Simplify returns either a constant or a RestNode that still needs an
				// entry to be computed.
				left = Left.Simplify(entry, rangeImplicitVariables, flags);
			}
			catch (RestMissingPropertyException)
			{
				// A missing property leaves the original child node in place, so that side stays
				// unresolved instead of failing the whole simplification.
				left = Left;
			}

			try
			{
				right = Right.Simplify(entry, rangeImplicitVariables, flags);
			}
			catch (RestMissingPropertyException)
			{
				right = Right;
			}

			// A RestNode result marks a side that could not be reduced to a constant.
			bool leftSub = left is RestNode;
			bool rightSub = right is RestNode;

			switch (Type)
			{
				case RestBinaryOperatorType.Addition:
				case RestBinaryOperatorType.Substract:
				case RestBinaryOperatorType.Multiply:
				case RestBinaryOperatorType.Divide:
				case RestBinaryOperatorType.Modulo:
					// Arithmetic folds only when both sides are constants; otherwise this node is
					// returned unchanged, not a copy holding the simplified sides.
					if (leftSub || rightSub)
						return this;

					return DoMath(Type, left, right);

				// With one constant side, false is the identity for Or, so the other subtree is
				// returned as is, while true decides the result outright; when both sides are
				// subtrees a new Or node is built from the simplified parts.
				case RestBinaryOperatorType.Or:
					if (leftSub)
					{
						if (!rightSub)
						{
							if (((bool)right) == false)
								return left;

							return true;
						}

						return new RestBinaryOperatorNode(TypeReference.Model, "or", right as RestSingleValueNode, left as RestSingleValueNode);
					}
					else
					{
						if (rightSub)
						{
							if (((bool)left) == false)
								return right;

							return True;
						}
					}

					// Both sides are constants from here on and fold with the same three-valued
					// rules as Evaluate.
					if (left == null)
					{
						if (right != null && ((bool)right) == true)
							return RestNode.True;

						return null;
					}

					if (right == null)
					{
						if (((bool)left) == true)
							return RestNode.True;

						return null;
					}

					if (((bool)left) == false && ((bool)right) == false)
						return RestNode.False;

					return RestNode.True;

				// For And, true is the identity and false decides: a constant true returns the
				// other subtree and a constant false returns false.
				case RestBinaryOperatorType.And:
					if (leftSub)
					{
						if (!rightSub)
						{
							if (((bool)right) == false)
								return false;

							return left;
						}

						return new RestBinaryOperatorNode(TypeReference.Model, "and", right as RestSingleValueNode, left as RestSingleValueNode);
					}
					else
					{
						if (rightSub)
						{
							if (((bool)left) == false)
								return False;

							return right;
						}
					}

					if (left == null)
					{
						if (right != null && ((bool)right) == false)
							return RestNode.False;

						return null;
					}

					if (right == null)
					{
						if (((bool)left) == false)
							return RestNode.False;

						return null;
					}

					if (((bool)left) == false || ((bool)right) == false)
						return RestNode.False;

					return RestNode.True;

				// Comparisons fold only when both sides are constants; otherwise this node is
				// returned unchanged.
				case RestBinaryOperatorType.Equal:
					if (leftSub || rightSub)
						return this;

					if (CompareValues(left, right) == 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.NotEqual:
					if (leftSub || rightSub)
						return this;

					if (CompareValues(left, right) != 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.GreaterEqual:
					if (leftSub || rightSub)
						return this;

					if (CompareValues(left, right) >= 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.GreaterThan:
					if (leftSub || rightSub)
						return this;

					if (CompareValues(left, right) > 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.LessEqual:
					if (leftSub || rightSub)
						return this;

					if (CompareValues(left, right) <= 0)
						return RestNode.True;

					return RestNode.False;

				case RestBinaryOperatorType.LessThan:
					if (leftSub || rightSub)
						return this;

					if (CompareValues(left, right) < 0)
						return RestNode.True;

					return RestNode.False;
			}

			throw new RestBadRequestException("Unsupported binary operator {0}.", Type);
		}

		/// <summary>
		/// Return a string representation of this node.
		/// </summary>
		public override string ToString()
		{
			// The operator prints by its enum name, so an equality shows as "(a Equal 5)" rather
			// than with "eq".
			return $"({Left.ToString()} {Type.ToString()} {Right.ToString()})";
		}
	}
}
