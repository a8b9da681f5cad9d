namespace Galdezo.PList
{
    /// <summary>
    /// Format a property list was read from, and is written back in.
    /// </summary>
    public enum PListType
    {
        Xml,
        Binary
    }
}
