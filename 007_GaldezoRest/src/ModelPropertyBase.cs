/*
 * Pairs a source object with a property type and reads the value lazily: the first get converts
 * and caches it, later gets return the cache, and a set replaces it.
 */
using Galdezo.Rest;
using Galdezo.Rest.Model;
using System;

internal class ModelPropertyBase : RestProperty {
    internal ModelPropertyBase( object backup, RestPropertyType property ) {
        this.source = backup;

        this.propertyType = property;
    }

    internal override bool IsCollection => propertyType.Markdown;

    public override RestType Type => propertyType.Type;

    public override string Name => propertyType.Name;

    public override object Value {
        get {
            if( isValueLoaded ) {
                return cachedValue;
            }

            isValueLoaded = true;

            // The result is ignored; a missing type or no read access caches null.
            RestCustomEntry.TryReadValue( propertyType, source, out cachedValue );

            return cachedValue;
        }
        set {
            isValueLoaded = true;
            cachedValue = value;
        }
    }

    protected bool isValueLoaded;
    protected RestPropertyType propertyType;
    protected object source;
    protected object cachedValue;
}
