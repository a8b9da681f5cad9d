/*
 * Declares OAuth2 request option enums. ResponseType and Prompt are flag sets, and several members
 * alias equal values.
 */
using System;

[Flags]
internal enum ResponseType
{
    None = 0,
    code = 1,
    token = 2,
    id_token = 4,
    IdToken = 4,
    /// <summary>
    /// Bits01 is code|token (1|2); AllBits is all three flags.
    /// </summary>
    Bits01 = 3,
    Bit0Bit2 = 5,
    Bits12 = 6,
    AllBits = 7,
}

[Flags]
internal enum Prompt
{
    none = 1,
    login = 2,
    Consent = 4,
    select_account = 8,
    SelectAccount = 8,
}

internal enum CodeChallengeMethod
{
    Plain = 0,
    S256 = 1,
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
