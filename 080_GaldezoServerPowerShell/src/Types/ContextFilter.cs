/*
 * Filter context wrapper that adds the Filters collection, passed through as the API type.
 */
namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class ContextFilter : Context
    {
        private readonly API.ContextFilter contextFilter;

        #region Properties

        public API.ContextFilters Filters => contextFilter.Filters;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The base wraps the same value, so the shared context properties and this typed reference
        /// read one object.
        /// </summary>
        internal ContextFilter(API.ContextFilter value) : base(value) => this.contextFilter = value;

        #endregion Constructors

        #region Methods

        internal API.ContextFilter GetData() => contextFilter;

        #endregion Methods
    }
}
