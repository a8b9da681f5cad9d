/*
 * Sort setting for a view: the string ID it orders by, and a Direction string that defaults to
 * Ascending.
 */
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Represents a view sort.
    /// </summary>
    [RestResource]
    public class ViewSort
    {
        [RestProperty]
        public string ID { get; set; }

        [RestProperty]
        public string Direction { get; set; } = "Ascending";

        #region Constructor(s)

        public ViewSort() : base()
        {
        }

        #endregion
    }
}
