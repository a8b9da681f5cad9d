/*
 * Picks the platform implementation of shortcut handling at run time: Windows gets ShortcutWin,
 * macOS gets ShortcutMac, and every other platform throws PlatformNotSupportedException. Each
 * method repeats the same check, so callers never name a concrete type.
 */
using System.Runtime.InteropServices;
using Galdezo.Common;

namespace Galdezo.Agent.Shared;

public static class Shortcut
{
    public static IShortcut Create()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new ShortcutWin();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new ShortcutMac();
        }

        throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Same dispatch as the parameterless Create, but passes filename to the platform constructor.
    /// </summary>
    public static IShortcut Create(string filename)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new ShortcutWin(filename);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new ShortcutMac(filename);
        }

        throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Forwards to the platform's static Exists, with target defaulting to PinTarget.Custom when
    /// omitted.
    /// </summary>
    public static bool Exists(string filename, PinTarget target = PinTarget.Custom)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return ShortcutWin.Exists(filename, target);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return ShortcutMac.Exists(filename, target);
        }

        throw new PlatformNotSupportedException();
    }
}
