using System;

namespace Galdezo.Rest
{
    /// <summary>
    /// Identifies a class as a REST resource.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class RestResourceAttribute : Attribute
    {
        #region - Properties -

        public bool Ignore { get; set; } = false;

        /// <summary>
        /// Gets or sets the name of this type for reference purposes in templates etc.
        /// </summary>
        /// <value>
        /// A <see cref="string"/> value indicating the external name for this type. The default value
        /// is <b>null</b> which will source the value from the decorated type's code name.
        /// </value>
        public string Name { get; set; } = null;

        /// <summary>
        /// Gets or sets the type of response for this service type.
        /// </summary>
        /// <value>
        /// A value indicating the type of response that this service represents.
        /// </value>
        /// <remarks>
        /// Processors should use this value to determine how to handle communication with the implementing
        /// service and format the output accordingly.
        /// </remarks>
        public RestResourceType Type { get; set; }

        /// <summary>
        /// Gets or sets a value indicating what base type the enclosing type extends.
        /// </summary>
        /// <value>
        /// A <see cref="Type"/> value indicating the base type that this type represents. The default value
        /// is <b>null</b> which indicates the decorated type is the original type.
        /// </value>
        public Type Extends { get; set; } = null;

        public bool Auditing { get; set; } = true;

        #endregion
    }
}
