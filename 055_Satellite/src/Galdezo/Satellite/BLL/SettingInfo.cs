using System;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// Describes a known setting: its value type, who may change it and its default.
    /// </summary>
    public sealed class SettingInfo
    {
        public string ID { get; }
        public Type Type { get; }
        public SettingAccess Access { get; }
        public object Default { get; }

        internal SettingInfo(string id, Type type, SettingAccess access, object @default)
        {
            ID = id;
            Type = type;
            Access = access;
            Default = @default;
        }
    }
}
