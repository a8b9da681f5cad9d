internal enum ProcessLaunchMode
{
    Default,
    Elevated,
    Hidden
}
