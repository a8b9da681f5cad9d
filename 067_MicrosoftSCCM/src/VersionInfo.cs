using System;

//Compile-time variables
static internal class VersionInfo
{
    //Version
    static internal int Major = 4;
    static internal int Minor = 2;
    static internal int Build = 3735;
    static internal int Revision = 5913;

    //Branch
    static internal string Channel = "";
    //If the branch string contains a value then we use that value.
    //Else the default release value is used.
    static internal string Suffix = "";
    static internal string FormatVersion()
    {
        return Major.ToString() + "." + Minor.ToString() + "." + Build.ToString() + "." + Revision.ToString() + (!Suffix.Equals("") ? " [" + Suffix + "]" : "");
    }
    static VersionInfo()
    {
        if (System.String.IsNullOrWhiteSpace(Channel) || Channel.Equals("", System.StringComparison.OrdinalIgnoreCase) || Channel.Equals("", System.StringComparison.OrdinalIgnoreCase) || Channel.StartsWith("", System.StringComparison.OrdinalIgnoreCase))
            Suffix = "";
        else
            Suffix = Channel;
    }
    //Appends the branch to "Version" if it differs from the default value.
}
