using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
	// This node represents a single value "node", which is essentially a node that cannot contain more than one
	// value inside of it.
	public abstract class RestSingleValueNode : RestNode
	{
		// Default constructor
		protected RestSingleValueNode()
		{
		}
	}
}
