using System;

namespace Galdezo.Agent.Shared;

/// <summary>
/// File share permission mask.
/// </summary>
[Flags]
public enum FileSystemPermissions
{
    /// <summary>
    /// No permission.
    /// </summary>
    None = 0,

    /// <summary>
    /// Allows file reading (i.e. download).
    /// </summary>
    Read = 1,

    /// <summary>
    /// Allows file writing (i.e. upload).
    /// </summary>
    Write = 2,

    /// <summary>
    /// Allows file reading and writing (i.e. download and upload).
    /// </summary>
    ReadWrite = Read | Write
}
