/*
 * These flags combine, so Self | Parent (value 3) means both.
 */
using System;

namespace Galdezo.Agent.BLL
{
    [Flags]
    public enum AuthorizationType
    {
        None = 0,
        Self = 1,
        Parent = 2
    }
}
