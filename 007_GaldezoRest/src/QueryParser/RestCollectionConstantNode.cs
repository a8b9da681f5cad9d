using System.Collections.Generic;
using Galdezo.Rest.Model;
using System.Collections;

namespace Galdezo.Rest.QueryParser
{
	/// <summary>
	/// REST syntax node containing collection made of constant values (strings, numbers, etc).
	/// </summary>
	public sealed class RestCollectionConstantNode : RestCollectionNode
	{
		/// <summary>
		/// Item type.
		/// </summary>
		private readonly RestType itemType;

		/// <summary>
		/// Collection type.
		/// </summary>
		private readonly RestType typeRef;

		/// <summary>
		/// Value of this node.
		/// </summary>
		private readonly IEnumerable<RestNode> value;

		/// <summary>
		/// See <see cref="RestCollectionNode.ItemType"/>.
		/// </summary>
		public override RestType ItemType => itemType;

		/// <summary>
		/// See <see cref="RestNode.TypeReference"/>.
		/// </summary>
		public override RestType TypeReference => typeRef;

		/// <summary>
		/// Node value.
		/// </summary>
		public IEnumerable<RestNode> Value => value;

		/// <summary>
		/// Initialize a new instance of <see cref="RestCollectionConstantNode"/>.
		/// </summary>
		internal RestCollectionConstantNode(RestModel model, IEnumerable<RestNode> value)
		{
			this.value = value;
			this.typeRef = model.Get(typeof(IEnumerable<object>), true);
		}

		/// <summary>
		/// See <see cref="RestNode.Evaluate(RestEntry, Dictionary{string, RangeVariable}, RestFilterFlags)"/>.
		/// </summary>
		internal override object Evaluate(RestEntry item, Dictionary<string, RangeVariable> rangeImplicitVariables, RestFilterFlags flags)
		{
			return Value;
		}

		/// <summary>
		/// See <see cref="RestNode.Simplify(RestEntry, Dictionary{string, RangeVariable}, RestFilterFlags)"/>.
		/// </summary>
		internal override object Simplify(RestEntry item, Dictionary<string, RangeVariable> rangeImplicitVariables, RestFilterFlags flags)
		{
			return this;
		}
	}
}
