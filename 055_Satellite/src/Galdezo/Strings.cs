namespace Galdezo
{
    /// <summary>
    /// The satellite's text resources (action names of the access checks). Their texts are hidden from the
    /// first commit: each one hands on the hidden value as it is, which is empty.
    /// </summary>
    internal static class Strings
    {
        internal static string TextServerGet => "";
        internal static string TextServerList => "";
        internal static string TextServerReCreation => "";
        internal static string TextServerReModification => "";
        internal static string TextServerReDeletion => "";
        internal static string TextSettingCreation => "";
        internal static string TextSettingModification => "";
        internal static string TextSettingDeletion => "";
    }
}
