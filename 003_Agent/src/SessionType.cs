/// <summary>
/// Lists session outcomes: Created, Removed, NoChange, or None.
/// </summary>
internal enum SessionType
{
    Created,
    Removed,
    NoChange,
    None
}
