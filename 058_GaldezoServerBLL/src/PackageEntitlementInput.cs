using System;

namespace Galdezo.Server.BLL
{
    /// <summary>
    ///     <para>Stores input for PackageEntitlementList.</para>
    /// </summary>
    class PackageEntitlementInput
    {
        /// <summary>
        ///     <para>Initialize a new instance of the <see cref="PackageEntitlementInput"/> class.</para>
        /// </summary>
        /// <param name="parent"></param>
        public PackageEntitlementInput(Guid parent)
        {
            this.parent = parent;
        }

        /// <summary>
        ///     <para>Gets parent guid.</para>
        /// </summary>
        public Guid Parent { get { return parent; } }
        private readonly Guid parent;

        /// <summary>
        ///     <para>Gets or sets if managed.</para>
        /// </summary>
        public Boolean Managed { get; set; }

        /// <summary>
        ///     <para>Gets or sets if detailed.</para>
        /// </summary>
        public Boolean Detail { get; set; }

        /// <summary>
        ///     <para>Gets or sets query.</para>
        /// </summary>
        public String Query { get; set; }
        
        /// <summary>
        ///     <para>Gets or sets stage.</para>
        /// </summary>
        public PackageEntitlementStage Stage { get; set; }
    }
}
