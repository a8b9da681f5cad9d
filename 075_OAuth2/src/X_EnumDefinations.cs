using System;

[Flags]
internal enum AccessFlags
{
    None = 0,
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit2Alias = 4,
    Bits01 = 3,
    Bit0Bit2 = 5,
    Bits12 = 6,
    AllBits = 7,
}

[Flags]
internal enum FeatureFlags
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag8Alias = 8,
}

internal enum Toggle
{
    Off = 0,
    On = 1,
}

internal enum Level
{
    Low = 1,
    LowAlias = 1,
    Medium = 2,
    MediumAlias = 2,
    Elevated = 3,
    High = 4,
    HighAlias = 4,
    Critical = 5,
    CriticalAlias = 5,
}
