/*
 * Single column entry of a view, identified only by a string ID sent over REST.
 */
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
    /// <summary>
    /// Represents a view column.
    /// </summary>
    [RestResource]
    public class ViewColumn
    {
        [RestProperty]
        public string ID { get; set; }

        #region Constructor(s)

        public ViewColumn() : base()
        {
        }

        #endregion
    }
}
