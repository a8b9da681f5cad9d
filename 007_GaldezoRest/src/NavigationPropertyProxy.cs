/*
 * Exposes a navigation property of another complex type as a property of a parent type. Reads and
 * writes on an extendable instance are forwarded to the wrapped property on that instance's
 * extension for the wrapped property's parent. The instance must implement IRestExtendable.
 */
using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;

internal sealed class NavigationPropertyProxy
	: RestNavigationPropertyType
{
	private readonly RestNavigationPropertyType target;
	internal NavigationPropertyProxy(RestComplexType parent, RestNavigationPropertyType property)
		: base(property, parent)
	{
		NavigationAccessors accessors = new NavigationAccessors();
		accessors.Property = property;
		accessors.Owner = this;
		this.target = accessors.Property;
		// A getter is installed only when the wrapped property's Access includes Read; a setter
		// only when it includes Create or Modify.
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
	/// Carries the wrapped property and the owning proxy so the getter and setter delegates can
	/// reach both.
	/// </summary>
	private sealed class NavigationAccessors
	{
		public NavigationPropertyProxy Owner;
		public RestNavigationPropertyType Property;
		public NavigationAccessors()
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
