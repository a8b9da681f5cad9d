/*
 * Builds the model entry for a type implementing IRestEntitySet<,>, named with braces around its
 * item type. The constructor resolves key and item types from the closed interface, keeps the
 * type's own operation-marked methods unless they merely restate a matching parent operation, then
 * appends all operations of a set base type. FindOperation scans that list in order, so declared
 * operations shadow inherited ones. Create turns a RestEntry into an object using either the
 * entry's type or the set's item type, and ResolveTarget closes the stored generic definition over
 * a related item type.
 */
namespace Galdezo.Rest.Model
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Represents a REST entity set type.
    /// </summary>
    public sealed class RestEntitySetType : RestCollectionType
    {
        readonly Type genericType = null;
        readonly List<RestOperationType> operations = new List<RestOperationType>();
        readonly RestType keyType;
        readonly string fullName;

        internal RestEntitySetType(RestModel model, Type type, RestResourceAttribute extends = null)
            : base(model, type)
        {
            // Either the type is the closed interface or the first implemented interface with that
            // definition is used.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IRestEntitySet<,>))
                genericType = type;
            else foreach (var i in type.GetInterfaces())
                    if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRestEntitySet<,>))
                    {
                        genericType = i;
                        break;
                    }

            if (genericType == null)
                throw new InvalidOperationException(string.Format(GaldezoRes.ClassNotImplementsInterface0Must1, type, "IRestEntitySet<,>"));

            var args = genericType.GetGenericArguments();
            keyType = model.Get(args[0], true);
            this.itemType = model.Get(args[1], true);
            // Replaced by the open definition; ResolveTarget depends on this to build new closed
            // sets.
            genericType = genericType.GetGenericTypeDefinition();

            // Only methods declared on this type are scanned; inherited ones come from the base
            // type's list.
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.InvokeMethod))
            {
                var attr = Attribute.GetCustomAttribute(m, typeof(RestOperationAttribute), true) as RestOperationAttribute;
                if (attr == null) continue;

                RestOperationType extendedOperation = null;

                // Check inherited operations
                if (baseType is RestEntitySetType extendedParent)
                {
                    // For an override declared against another class, the parent operation is
                    // found by name alone. A matching attribute makes this method redundant and it
                    // is skipped. A differing attribute makes it a new operation that records the
                    // parent one.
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
            if (baseType is RestEntitySetType extendedCollectionType)
            {
                // Copy the parent operations
                foreach (var op in extendedCollectionType.Operations)
                    operations.Add(op);
            }

            // An item type named Order yields "{Order}".
            fullName = "{" + this.itemType?.FullName + "}";
        }

        #region RestType Overrides

        internal override RestType ResolveTarget(RestType itemType)
        {
            // Both narrower and wider item types are accepted; unrelated ones give null.
            if (!itemType.InheritsFrom(this.itemType) && !this.itemType.InheritsFrom(itemType)) return null;

            Type[] newGenericParams = new Type[] { KeyType.NativeType, itemType.NativeType };
            return new RestEntitySetType(model, this.genericType.MakeGenericType(newGenericParams), null);
        }

        #endregion RestType Overrides

        #region RestValue Overrides

        /// <inheritdoc cref="RestValue.Create(object)" />
        public override object Create(object input)
        {
            // Input that is not a RestEntry gives null rather than an error.
            if (!(input is RestEntry dictInput)) return null;
            // A plain Dictionary<string, object> entry carries no specific type, so the set's item
            // type builds it; that branch needs ItemType to be a RestComplexType. Any other entry
            // builds itself from its own type.
            return ((dictInput.Type.NativeType != typeof(Dictionary<string, object>)) ? dictInput.Type : (ItemType as RestComplexType)).Create(input);
        }

        #endregion RestValue Overrides

        #region Methods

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
                // Operations copied from the base keep their original Parent and are excluded
                // here.
                foreach (var op in operations)
                    if (op.Parent == this)
                        yield return op;
            }
        }

        #endregion Methods

        #region Members

        /// <summary>
        /// Gets the key type for this collection type.
        /// </summary>
        public RestType KeyType { get { return keyType; } }

        internal override RestOperationType FindOperation(string operation, IEnumerable<KeyValuePair<string, dynamic>> parameters)
        {
            foreach (var op in operations)
            {
                // The first match wins, so declared operations are tried before inherited ones.
                if (op.Match(operation, parameters))
                    return op;
            }

            return null;
        }

        /// <summary>
        /// Gets the type's fully-qualified name.
        /// </summary>
        public override string FullName { get { return fullName; } }

        /// <summary>
        /// Gets the operations defined for this type.
        /// </summary>
        public IEnumerable<RestOperationType> Operations { get { return operations; } }

        #endregion Members
    }
}
