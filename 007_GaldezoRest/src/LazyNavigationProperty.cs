/*
 * Reads a navigation property's value from its source through the property type once, then serves
 * the cached result; entity-typed navigations use the base read path instead.
 */
using Galdezo.Rest.Model;

internal sealed class LazyNavigationProperty : ModelPropertyBase {
    internal LazyNavigationProperty( object backup, RestNavigationPropertyType property ) : base( backup, property ) {
    }

    internal override bool IsNavigation => true;

    public override object Value {
        get {
            // Entity targets go through the base getter, which uses TryReadValue to convert the
            // value.
            if( propertyType.Type is RestEntityType) {
                return base.Value;
            }

            if( isValueLoaded ) {
                return cachedValue;
            }

            isValueLoaded = true;
            cachedValue = propertyType.GetValue( source );

            return cachedValue;
        }
        set {
            base.Value = value;
        }
    }
}
