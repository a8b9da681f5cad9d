/*
 * Holds the version numbers and a tag chosen once in the static constructor. VERSION_FULL joins
 * them into a display string.
 */
using System;

internal static partial class VERSION
{
    internal static int MAJOR = 4;
    internal static int MINOR = 2;
    internal static int BUILD = 3735;
    internal static int REVISION = 5913;

    internal const string VERSION_DEVELOP_TAG = "develop";
    internal const string VERSION_STABLE_TAG = "stable";

    internal static string VERSION_SUFFIX = "";
    /// <summary>
    /// This field initializer runs before the static constructor, which then overwrites the tag.
    /// </summary>
    internal static string VERSION_TAG = VERSION_DEVELOP_TAG;

    static VERSION()
    {
        // An empty suffix, either of the two literal strings listed, or a dev- prefix keeps the
        // develop tag; any other suffix becomes the tag. The suffix here is empty, so the tag is
        // develop.
        if (string.IsNullOrWhiteSpace(VERSION_SUFFIX)
            || VERSION_SUFFIX.Equals("$BUILD_BUILDNUMBER", StringComparison.OrdinalIgnoreCase)
            || VERSION_SUFFIX.Equals("$(BUILD_NUMBER)-$(BUILD_SOURCEBRANCHNAME)", StringComparison.OrdinalIgnoreCase)
            || VERSION_SUFFIX.StartsWith("dev-", StringComparison.OrdinalIgnoreCase))
            VERSION_TAG = VERSION_DEVELOP_TAG;
        else
            VERSION_TAG = VERSION_SUFFIX;
    }

    internal static string VERSION_FULL()
    {
        // For example, this gives 4.2.3735.5913 (develop). The bracketed tag is dropped only when
        // the tag equals stable.
        return MAJOR + "." + MINOR + "." + BUILD + "." + REVISION
            + (VERSION_TAG != VERSION_STABLE_TAG ? " (" + VERSION_TAG + ")" : "");
    }
}
