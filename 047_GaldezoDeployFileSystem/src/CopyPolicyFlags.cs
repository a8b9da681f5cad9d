using System;

namespace Galdezo.Deploy.FileSystem
{
    [Flags]
    public enum CopyPolicyFlags
    {
        None = 0,

        /// <summary>
        /// The source's modification time tells nothing (a downloaded content): the policy compares without it.
        /// </summary>
        NoModifiedAt = 1
    }
}
