/*
 * Bit flags for copy behaviour; NoModifiedAt takes the implicit value 1.
 */
using System;

namespace Galdezo.Agent.Module.FileSystem;

[Flags]
public enum CopyPolicyFlags
{
    None = 0,

    NoModifiedAt,
}
