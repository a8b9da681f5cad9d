using System.Runtime.Versioning;

namespace Galdezo.Agent.Shared;

/// <summary>
/// The icon Windows shows for a file, as PNG bytes.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class IconNative
{
    internal static byte[]? LoadIcon(string path)
    {
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
        if (icon == null)
            return null;

        using var bitmap = icon.ToBitmap();
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }
}
