using System.IO;

namespace Galdezo.WebWindow
{
    /// <summary>
    /// Returns the stream for a custom-scheme URL and reports its content type through the out
    /// parameter.
    /// </summary>
    public delegate Stream ResolveWebResourceDelegate(string url, out string contentType);

    public enum ActivationMode : byte
    {
        Normal = 0,
        Hidden = 1,
        Dialog = 2,
        Minimized = 3,
        Maximized = 4,
    }

    public enum UsageMode : byte
    {
        Normal = 0,
        Background = 1
    }

    /// <summary>
    /// Values are implicit, so reordering members changes their numbers.
    /// </summary>
    public enum MenuAction : byte
    {
        SHOW,
        REFRESH,
        EXIT,
        WORKSPACE,
    }
}
