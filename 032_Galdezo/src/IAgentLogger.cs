/// <summary>
/// Logging sink shared between agent components. Notices carry optional details.
/// </summary>
internal interface IAgentLogger
{
    internal void WriteEntry(string source, string message, bool important = false);
    internal void WriteNotice(string message, string details = null);
}
