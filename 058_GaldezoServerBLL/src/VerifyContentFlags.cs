/*
 * Verification flags each sit on their own bit, so they combine; for example, UpdateHash |
 * DownloadMissing gives 0x5, and None is 0.
 */
using System;

namespace Galdezo.Server.BLL
{
    [Flags]
    public enum VerifyContentFlags
    {
        None = 0,
        UpdateHash = 0x1,
        RemoveCorrupt = 0x2,
        DownloadMissing = 0x4,
        RemoveStale = 0x8,
        RemoveUnknown = 0x10
    }
}
