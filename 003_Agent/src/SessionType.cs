internal enum SessionType
{
    Console,
    Remote,
    Service,
    Unknown
}
