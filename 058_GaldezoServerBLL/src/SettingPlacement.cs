/*
 * Placement flags each sit on their own bit, so they combine; for example, Workspace | Zone is 6.
 */
using System;

namespace Galdezo.Server.BLL
{
    [Flags]
    public enum SettingPlacement
    {
        None = 0,
        System = 1,
        Workspace = 2,
        Zone = 4,
        Context = 8,
        Server = 16,
        Device = 32
    }
}
