/// <summary>
/// Lists launch outcomes: no change, user-host creation or switch, and zone change or
/// initialization.
/// </summary>
internal enum ProcessLaunchMode
{
    NoChange,
    CreateUserHost,
    ChangeUserHost,
    ZoneChanged,
    ZoneInitialized
}
