/*
 * Wraps an operation so that invoking it on an extendable instance runs the inner operation
 * against that instance's extension for the inner operation's parent type.
 */
using Galdezo.Rest;
using Galdezo.Rest.Model;

internal sealed class BoundOperation
	: RestOperationType
{
	private readonly RestOperationType inner;
	internal BoundOperation(RestEntityType parent, RestOperationType operation)
		: base(parent, operation, null)
	{
		this.inner = operation;
	}
	public override object Invoke(object instance, object[] arguments)
	{
		return inner.Invoke((instance as IRestExtendable).Extensions.GetOrCreateExtension(this.inner.Parent as RestComplexType, instance as IRestExtendable), arguments);
	}
}
