/*
 * Exposes an ordinary property of another complex type as a property of a parent type, forwarding
 * each read and write to the wrapped property on the instance's extension for that property's
 * parent type. The instance must implement IRestExtendable.
 */
using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

internal sealed class PropertyProxy
	: RestPropertyType
{
	private readonly RestPropertyType target;
	internal PropertyProxy(RestComplexType parent, RestPropertyType property)
		: base(property, parent)
	{
		PropertyAccessors accessors = new PropertyAccessors();
		accessors.Property = property;
		accessors.Owner = this;
		this.target = accessors.Property;
		// Access is tested bit by bit: Read enables the getter, and either Create or Modify
		// enables the setter.
		if (((int)accessors.Property.Access & (int)RestPropertyAccessFlags.Read) > 0)
		{
			this.getter = new Func<object, object>(accessors.ReadProperty);
		}
		if (((int)accessors.Property.Access & (int)(RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Modify)) > 0)
		{
			this.setter = new Action<object, object>(accessors.WriteProperty);
		}
	}
	/// <summary>
	/// Holds the delegate targets, linking the wrapped property to this proxy.
	/// </summary>
	private sealed class PropertyAccessors
	{
		public PropertyProxy Owner;
		public RestPropertyType Property;
		public PropertyAccessors()
		{
		}
		internal object ReadProperty(object instance)
		{
			return Owner.target.GetValue((instance as IRestExtendable).Extensions.GetOrCreateExtension(this.Property.Parent, instance as IRestExtendable));
		}
		internal void WriteProperty(object instance, object value)
		{
			Owner.target.SetValue((instance as IRestExtendable).Extensions.GetOrCreateExtension(this.Property.Parent, instance as IRestExtendable), value);
		}
	}
}
