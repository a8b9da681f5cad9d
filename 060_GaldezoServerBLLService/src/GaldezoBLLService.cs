/*
 * Holds the assembly's version numbers and a trademark, and formats them into a header string.
 */
#region

using System;
using Galdezo.Rest;

#endregion

internal static class GaldezoBLLService
{
    internal static int _Major = 3;
    internal static int _Minor = 9;
    internal static int _Build = 2923;
    internal static int _Revision = 5397;
    internal static string _Key = "";
    internal static string _Trademark = "GaldezoPatchManagement";


    /// <summary>
    /// Runs before first use and replaces the initial trademark. A blank key, either placeholder
    /// string, or any key starting with #{ keeps the default name. Any other key becomes the
    /// trademark, and later changes to _Key do not update it.
    /// </summary>
    static GaldezoBLLService()
    {
        if (string.IsNullOrWhiteSpace(_Key) || _Key.Equals("#YourKey#", StringComparison.OrdinalIgnoreCase) ||
            _Key.Equals("#{yourkey}", StringComparison.OrdinalIgnoreCase))
            _Trademark = "GaldezoPatchManagement";
        else if (_Key.StartsWith("#{", StringComparison.OrdinalIgnoreCase))
            _Trademark = "GaldezoPatchManagement";
        else
            _Trademark = _Key;
    }

    internal static string GetHeader()
    {
        // Gives 3.9.2923.5397, with " (X)" appended only when the trademark is some other name X.
        return _Major.ToString() + "." +
               _Minor.ToString() + "." +
               _Build.ToString() + "." +
               _Revision.ToString() +
               (!_Trademark.Equals("GaldezoPatchManagement") ? " (" + _Trademark + ')' : string.Empty);
    }
}
