using System;

namespace Galdezo.Rest
{
    /// <summary>
    /// Names the types that derive from a resource type, so the model knows them (and can create them
    /// from an entry's type annotation) as soon as it maps the base type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class RestResourceDescendantsAttribute : Attribute
    {
        public Type[] Types { get; }

        public RestResourceDescendantsAttribute(params Type[] types)
        {
            Types = types;
        }
    }
}
