namespace Galdezo.API.Server.V2
{
    // Stage of a package snapshot; the values are the server's snapshot types.
    public enum PackageSnapshotStage
    {
        Archived = 0,
        Cancelled = 1,
        Development = 25,
        Test = 50,
        Acceptance = 75,
        Production = 100
    }

    // Answer of Agent.Ping.
    public enum PingResult
    {
        Available,
        Busy,
        Timeout,
        Offline
    }
}
