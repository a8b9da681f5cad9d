/*
 * A flags enum in which And is 0, so And is the value whenever the Or bit is clear.
 */
using System;

namespace Galdezo.Server.BLL
{
    [Flags]
    public enum ScriptFilterSetOperator
    {
        And = 0,

        Or = 1,
    }
}
