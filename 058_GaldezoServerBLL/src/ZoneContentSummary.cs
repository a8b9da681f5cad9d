/*
 * Exposes a zone's content count and total size over REST, read from an array.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class ZoneContentSummary
    {
        [RestProperty]
        public int Count { get; }

        [RestProperty]
        public long Size { get; }

        internal ZoneContentSummary(long[] summary)
        {
            // Element zero is the count, narrowed to int; element one is the size.
            this.Count = (int)summary[0];
            this.Size = summary[1];
        }
    }
}
