namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// The state of a content item in the satellite's store (kept as a byte in the database). The values shared
    /// with Galdezo.Satellite.RPC.ContentState are the same.
    /// </summary>
    public enum ContentState : byte
    {
        Download = 0,
        Downloading = 1,
        Available = 2,
        Unavailable = 5,
        Missing = 6,
        Queued = 7,
        Checking = 8,
        Local = 9
    }
}
