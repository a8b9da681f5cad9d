/*
 * One view filter condition made of a string ID, operator and value, where the operator defaults
 * to Equals unless a caller or the server sets another.
 */
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a view filter.
	/// </summary>
    [RestResource]
    public class ViewFilter
    {
        [RestProperty]
        public string ID { get; set; }

        [RestProperty]
        public string Operator { get; set; } = "Equals";

        [RestProperty]
        public string Value { get; set; }

        #region Constructor(s)

        public ViewFilter() : base()
        {
        }

        #endregion
    }
}
