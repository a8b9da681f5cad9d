/*
 * Read-only REST pair holding an overall rating and, as a nullable value, the caller's own rating.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource()]
    public class PackageRatingSummary
    {
        [RestProperty()]
        public byte Total { get; }

        [RestProperty()]
        public byte? Personal { get; }

        internal PackageRatingSummary(byte total, byte? personal)
        {
            Total = total;
            // Null here means there is no personal rating.
            Personal = personal;
        }
    }
}
