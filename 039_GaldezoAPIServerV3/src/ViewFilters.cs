/*
 * Group of view filters combined by a Logic string that defaults to And. The filter array starts
 * empty, so an unset group has no conditions.
 */
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Represents a view filter collection.
    /// </summary>
    [RestResource]
    public class ViewFilters
    {
        [RestProperty]
        public string Logic { get; set; } = "And";

        [RestProperty]
        public ViewFilter[] Filters { get; set; } = new ViewFilter[0] { };

        #region Constructor(s)

        public ViewFilters() : base()
        {
        }

        #endregion
    }
}
