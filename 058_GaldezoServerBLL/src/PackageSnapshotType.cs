/*
 * Snapshot types where Development to Production reuse the stage numbers 25 to 100, above Archived
 * at 0 and Cancelled at 1.
 */
namespace Galdezo.Server.BLL
{
    public enum PackageSnapshotType
    {
        Archived = 0,
        Cancelled = 1,
        Development = 25,
        Test = 50,
        Acceptance = 75,
        Production = 100
    }
}
