namespace Galdezo.Rest.Model
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Represents a REST entity type.
    /// </summary>
    public sealed class RestEntityType : RestComplexType
    {
        static readonly Type streamProviderType = typeof(IRestStreamProvider);
        readonly List<RestOperationType> operations = new List<RestOperationType>();
        readonly List<RestPropertyRef> keys = new List<RestPropertyRef>(1);
        readonly bool hasStream;

        internal RestEntityType(RestModel model, Type type, RestResourceAttribute extends = null) : base(model, type, extends, null)
        {
            foreach (Type iface in type.GetInterfaces())
                if (iface == streamProviderType)
                {
                    hasStream = true;
                    break;
                }
        }

        #region RestComplexType Overrides

        internal override void ApplyResourceAttribute(RestResourceAttribute resource)
        {
            base.ApplyResourceAttribute(resource);

            // Initialize keys
            foreach (var p in GetProperties(false))
            {
                if (!p.Key) continue;
                keys.Add(new RestPropertyRef(p, null));
            }

            // Now, let's look for the operations
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.InvokeMethod))
            {
                var attr = Attribute.GetCustomAttribute(m, typeof(RestOperationAttribute), true) as RestOperationAttribute;
                if (attr == null) continue;

                RestOperationType extendedOperation = null;

                // Check inherited operations
                if (baseType is RestEntityType extendedParent)
                {
                    var baseDef = m?.GetBaseDefinition();
                    if (baseDef != null && baseDef.DeclaringType != m.DeclaringType)
                    {
                        // Method has a base definition in a different class
                        extendedOperation = extendedParent.FindOperation(RestOperationType.GetOperationName(m, attr), null);
                        if (extendedOperation != null && attr.Match(extendedOperation.OperationAttribute))
                            continue;
                    }
                }

                // Append operation
                var item = new RestOperationType(this, m, attr, extendedOperation);
                operations.Add(item);
            }

            // Sub-classing
            if (baseType is RestEntityType extendedEntityType)
            {
                // Copy the parent operations
                foreach (var op in extendedEntityType.Operations)
                    operations.Add(op);
            }

            // Extensibility
            extends?.Extend(this);
        }

        protected internal override void Extend(RestComplexType extension)
        {
            base.Extend(extension);
            var extend = extension as RestEntityType;

            // Extensions add operations
            if (extend != null)
                foreach (var op in extend.Operations)
                    operations.Insert(0, new BoundOperation(this, op));
        }

        #endregion RestComplexType Overrides

        #region Methods

        internal IEnumerable<RestPropertyRef> EnumerateKeys(bool includeInherited)
        {
            // First, the keys declared by this type
            foreach (var key in keys)
                yield return key;

            // Last, the keys of the base type
            if (includeInherited)
                if (baseType is RestEntityType declaringType)
                    foreach (var key in declaringType.EnumerateKeys(true))
                        yield return key;
        }

        internal IEnumerable<RestOperationType> EnumerateOperations(bool includeInherited)
        {
            // All operations, including the inherited ones
            if (includeInherited)
            {
                foreach (var op in operations)
                    yield return op;
            }
            // Only the operations declared by this type
            else
            {
                foreach (var op in operations)
                    if (op.Parent == this)
                        yield return op;
            }
        }

        internal RestOperationType FindOperation(string operation, IEnumerable<KeyValuePair<string, dynamic>> parameters)
        {
            foreach (var op in operations)
            {
                if (op.Match(operation, parameters))
                    return op;
            }

            return null;
        }

        #endregion Methods

        #region Members

        /// <summary>
        /// Gets a boolean value indicating whether or not the entity type supports streaming.
        /// </summary>
        public bool HasStream { get { return hasStream; } }

        /// <summary>
        /// Gets the value type.
        /// </summary>
        public override RestValueType Type { get { return RestValueType.Entity; } }

        /// <summary>
        /// Gets the operations defined for this type.
        /// </summary>
        public IEnumerable<RestOperationType> Operations { get { return operations; } }

        /// <summary>
        /// Gets a collection containing the properties that uniquely identify an instance of this type within its parent collection.
        /// </summary>
        public IEnumerable<RestPropertyRef> Keys { get { return EnumerateKeys(true); } }
        #endregion Members
    }
}
