using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Galdezo.Agent.Shared;

/// <summary>
/// A Windows shell link (.lnk) read and written through the shell's ShellLink object.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ShortcutWin : IShortcut
{
    private static readonly Guid ShellLinkClassId = new("00021401-0000-0000-C000-000000000046");

    private readonly IShellLinkNative link;

    public ShortcutWin()
    {
        link = (IShellLinkNative)Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLinkClassId, true)!)!;
    }

    public ShortcutWin(string filename) : this()
    {
        Marshal.ThrowExceptionForHR(((IPersistedFile)link).Load(filename, 0));
    }

    public string Path
    {
        get
        {
            var buffer = new StringBuilder(260);
            link.GetPath(buffer, buffer.Capacity, out _, PathFlags.RawPath);
            return buffer.ToString();
        }
        set => link.SetPath(value);
    }

    public string Description
    {
        get
        {
            var buffer = new StringBuilder(1024);
            link.GetDescription(buffer, buffer.Capacity);
            return buffer.ToString();
        }
        set => link.SetDescription(value);
    }

    public string WorkingDirectory
    {
        get
        {
            var buffer = new StringBuilder(260);
            link.GetWorkingDirectory(buffer, buffer.Capacity);
            return buffer.ToString();
        }
        set => link.SetWorkingDirectory(value);
    }

    public string Arguments
    {
        get
        {
            var buffer = new StringBuilder(1024);
            link.GetArguments(buffer, buffer.Capacity);
            return buffer.ToString();
        }
        set => link.SetArguments(value);
    }

    /// <summary>
    /// The icon location, "path" or "path,index".
    /// </summary>
    public string Icon
    {
        get
        {
            var buffer = new StringBuilder(260);
            link.GetIconLocation(buffer, buffer.Capacity, out var index);
            return index == 0 ? buffer.ToString() : buffer + "," + index;
        }
        set
        {
            var index = 0;
            var comma = value?.LastIndexOf(',') ?? -1;
            if (comma > 0 && int.TryParse(value!.Substring(comma + 1), out index))
                value = value.Substring(0, comma);
            link.SetIconLocation(value ?? string.Empty, index);
        }
    }

    public static bool Exists(string filename, PinTarget target = PinTarget.Custom)
    {
        return filename.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(filename);
    }

    public static void Remove(string filename, PinTarget target = PinTarget.Custom)
    {
        if (Exists(filename, target))
            File.Delete(filename);
    }

    public void Save(string filename, PinTarget target = PinTarget.Custom)
    {
        var directory = System.IO.Path.GetDirectoryName(filename);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        Marshal.ThrowExceptionForHR(((IPersistedFile)link).Save(filename, true));
    }
}
