using System;

namespace Galdezo.Rest
{
    /// <summary>
    /// Identifies properties for REST objects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RestPropertyAttribute : Attribute
    {
        #region - Properties -

        /// <summary>
        /// Gets or sets the network name of this property.
        /// </summary>
        /// <value>
        /// A <see cref="string"/> value indicating the value to use to refer to this property externally. The default value
        /// is <b>null</b> indicating that the network name should be in lower_case and is derived from the runtime name.
        /// </value>
        public string Name { get; set; } = null;

        /// <summary>
        /// Indicates whether a value is required for this property.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/> value indicating whether a value is required when creating or updated a resource. The default value
        /// is <b>false</b> indicating that a value is optional.
        /// </value>
        public bool Required { get; set; } = false;

        /// <summary>
        /// Indicates whether a value can be null for this property.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/> value indicating whether this property supports being nullable. The default value is <b>true</b>.
        /// </value>
        /// <remarks>
        /// The concept of nullability for this framework dictates that either a value for the property exists or it doesn't. It is
        /// therefore outside the scope of this behavior to dictate value-versus-reference nullability. When using integral numeric
        /// types, care must be taken to ensure a value is always set or represented (unless intentional) to ensure a type exception
        /// is not encountered down the road. It is also a good practice to ensure that the value of this property and <see cref="Required"/>
        /// reference the same value. For example, a property that is required (<see cref="Required"/> = <b>true</b>) should not be nullable
        /// (<see cref="Nullable"/> = <b>false</b>).
        /// </remarks>
        public bool Nullable { get; set; } = true;

        /// <summary>
        /// Indicates if the result of matching is supported.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/> value indicating if the associated property is natively supported in all components to be searchable. The default
        /// value is <b>false</b>.
        /// </value>
        public bool Searchable { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether a property is represented in markdown.
        /// </summary>
        /// <value>
        /// A <see cref="bool" /> value indicating whether this property is expected to be represented in markdown. The default value is
        /// <b>false</b>.
        /// </value>
        public bool Markdown { get; set; } = false;

        /// <summary>
        /// Indicates whether this property is sensitive.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/> value indicating whether this property should be treated as sensitive. The default value is <b>false</b>.
        /// </value>
        public bool Sensitive { get; set; } = false;

        /// <summary>
        /// Gets a value indicating whether this property should be tracked by auditing procedures.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/> value indicating whether the property should be tracked. The default
        /// value is <b>true</b> indicating that the property values are auditable.
        /// </value>
        public bool Audit { get; set; } = true;

        /// <summary>
        /// Indicates whether this property is a key property for instances of its owner type.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/> value indicating whether this property is a key property for the
        /// object. The default value is <b>false</b>.
        /// </value>
        public bool Key { get; set; } = false;

        /// <summary>
        /// Gets or sets the <see cref="RestPropertyAccessFlags"/> values indicating how this property can interact with external
        /// systems or interfaces.
        /// </summary>
        /// <value>
        /// An enumeration of <see cref="RestPropertyAccessFlags"/> value(s) indicating how an external
        /// system can interact with this property. The default value is <see cref="RestPropertyAccessFlags.Default"/>.
        /// </value>
        public RestPropertyAccessFlags Access { get; set; } = RestPropertyAccessFlags.Default;

        #endregion
    }
}
