using System.Runtime.Versioning;
using SixLabors.Fonts;

/// <summary>
/// The fonts macOS has installed: where a font of a given name lies, and the name a font file holds.
/// </summary>
[SupportedOSPlatform("OSX")]
internal static class FontManager
{
    private static readonly string[] FontFolders =
    {
        "/System/Library/Fonts",
        "/Library/Fonts",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Fonts")
    };

    /// <summary>The path of the installed font named <paramref name="fontName"/>, or empty when none is.</summary>
    internal static string GetFontURL(string fontName)
    {
        foreach (var folder in FontFolders)
        {
            if (!Directory.Exists(folder))
                continue;
            foreach (var file in Directory.EnumerateFiles(folder))
                if (string.Equals(GetFontName(file), fontName, StringComparison.Ordinal))
                    return file;
        }
        return string.Empty;
    }

    /// <summary>The PostScript name of the font in <paramref name="path"/>, or null when it holds none.</summary>
    internal static string GetFontName(string path)
    {
        try
        {
            new FontCollection().Add(path, out var description);
            return description.GetNameById(System.Globalization.CultureInfo.InvariantCulture, SixLabors.Fonts.WellKnownIds.KnownNameIds.PostscriptName);
        }
        catch
        {
            return null;
        }
    }
}
