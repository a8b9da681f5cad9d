using System;

static class BuildSettings
{
    internal static int Format;
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static string ConfiguredAddress;
    internal static string EffectiveAddress;
    static BuildSettings()
    {
        Format = 3;
        MajorVersion = 9;
        MinorVersion = 2923;
        BuildNumber = 5397;
        ConfiguredAddress = d.be("", 61896);
        EffectiveAddress = d.be("", 63306);
        if (string.IsNullOrWhiteSpace(ConfiguredAddress) || ConfiguredAddress.Equals(d.be("", 62604), StringComparison.OrdinalIgnoreCase) || ConfiguredAddress.Equals(d.be("", 58809), StringComparison.OrdinalIgnoreCase) || ConfiguredAddress.StartsWith(d.be("", 57348), StringComparison.OrdinalIgnoreCase)) { EffectiveAddress = d.be("", 63306); return; }
        EffectiveAddress = ConfiguredAddress;
    }
    internal static string DescribeSettings()
    {
        return Format.ToString() + d.be("", 57722) + MajorVersion.ToString() + d.be("", 57722) + MinorVersion.ToString() + d.be("", 57722) + BuildNumber.ToString() + (EffectiveAddress.Equals(d.be("", 60417)) ? "" : d.be("", 63416) + EffectiveAddress + d.be("", 58693));
    }
}
