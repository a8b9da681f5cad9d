using System;
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
	/// <summary>
	/// REST syntax node that extracts collection property taken from root element or <see cref="RestSingleValueOpenPropertyNode"/>.
	/// </summary>
	public sealed class RestCollectionOpenPropertyNode : RestCollectionNode
	{
		/// <summary>
		/// See <see cref="RestCollectionNode.ItemType"/>.
		/// </summary>
		public override RestType ItemType => null;

		/// <summary>
		/// See <see cref="RestNode.TypeReference"/>.
		/// </summary>
		public override RestType TypeReference => null;

		/// <summary>
		/// Node source that is queried for collection. Can be null if node at root must be queried.
		/// </summary>
		public RestSingleValueNode Source { get; }

		/// <summary>
		/// Entity property name to extract value from.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Initialize a new instance of <see cref="RestCollectionOpenPropertyNode"/>.
		/// </summary>
		internal RestCollectionOpenPropertyNode(RestSingleValueOpenPropertyNode node)
		{
			this.Source = node.Source;
			this.Name = node.Name;
		}

		/// <summary>
		/// Iterate through collection of <see cref="IRestEntity"/>, making
		/// a new instance of mapped <see cref="RestEntry"/> for each.
		/// </summary>
		private IEnumerable<RestEntry> Iterate(RestModel model, IEnumerable<IRestEntity> collection)
		{
			foreach (IRestEntity entity in collection)
				yield return new RestMappedEntry(model?.Get(entity, true) as RestComplexType, entity);
		}

		/// <summary>
		/// Evaluate this node against the given entry and return the property value,
		/// mapping entity collections to entries.
		/// </summary>
		internal override object Evaluate(RestEntry item, Dictionary<string, RangeVariable> rangeImplicitVariables, RestFilterFlags flags)
		{
			RestEntry container = Source != null ? Source.Evaluate(item, rangeImplicitVariables, flags) as RestEntry : item;
			RestProperty field = container?[Name];

			if (field == null && (flags & RestFilterFlags.SkipMissingProperties) == RestFilterFlags.SkipMissingProperties)
				throw new RestMissingPropertyException();

			object value = field?.Value;

			if (value is IRestReadOnlyEntityCollection edm)
				return Iterate(item?.Type?.Model, edm.List(RestRequestContext.Current));

			return value;
		}

		/// <summary>
		/// Replace all possible subtrees with corresponding constant values
		/// and return new simplified version or this node or result.
		/// </summary>
		internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> rangeImplicitVariables, RestFilterFlags flags)
		{
			return this;
		}

		/// <summary>
		/// Return a string representation of this node.
		/// </summary>
		public override string ToString()
		{
			RestSingleValueNode source = this.Source;
			string ret = string.Empty;

			if (source != null)
				ret = source.ToString() + '.';

			ret += Name;

			return ret;
		}
	}
}
