using System;

namespace Galdezo.Rest
{
    /// <summary>
    /// Identifies method parameters for REST function.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class RestOperationPropertyAttribute : Attribute
    {
        #region - Properties -

        public bool Sensitive { get; set; } = false;
        public bool Audit { get; set; } = true;

        #endregion
    }

    /// <summary>
    /// Identifier methods for REST function.
    /// </summary>
    /// <remarks>
    /// See <see cref="RestOperationKind"/> for information on the various types of operations.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RestOperationAttribute : Attribute
    {
        #region - Properties -

        /// <summary>
        /// Gets or sets the type of object that the methods enumerated can act against.
        /// </summary>
        /// <value>
        /// The type of <see cref="RestOperationKind"/> that the function being tagged represents.
        /// </value>
        public RestOperationKind Type { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="RestComponent.Schema"/> method name of the function to place a tag for.
        /// </summary>
        /// <value>
        /// A <see cref="string" /> value indicating the name of a method in the target component's schema to tag and bind. The default value is <b>null</b>.
        /// </value>
        public string Name { get; set; } = null;
        public RestOutputFormat Format { get; set; }
        public bool Audit { get; set; } = true;

        #endregion
    }
}
