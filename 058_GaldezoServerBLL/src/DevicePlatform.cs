/*
 * Describes a device's operating system, platform type, name, language, version and architecture
 * as a read-only REST resource. The record constructor converts the device record's raw fields
 * into the BLL enum types and a Version, while the public constructor takes values that are
 * already typed.
 */
using System;
using Galdezo.Rest;

using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource()]
    public class DevicePlatform
    {
        #region Constructor

        internal DevicePlatform(DAL.Device data)
        {
            // These enum casts do not validate, so a stored number with no matching member still
            // becomes that enum value. The version string must parse, or Version.Parse throws.
            ID           = (Galdezo.Server.BLL.DevicePlatformOS)data.Platform;
            Type         =     (Galdezo.Server.BLL.DevicePlatformType)data.PlatformType;
            Name         = data.PlatformName;
            Language     = data.PlatformLanguage;
            Version      = Version.Parse(data.PlatformVersion);
            Architecture = (Galdezo.Server.BLL.DevicePlatformArchitecture)data.PlatformArch;
        }

        public DevicePlatform( DevicePlatformOS id, DevicePlatformType type, string name, Version version, DevicePlatformArchitecture architecture, string language )
        {
            ID            = id;
            Type          = type;
            Name          = name;
            Version       = version;
            Architecture  = architecture;
            Language      = language;
        }

        #endregion

        #region Properties

        [RestProperty()] public DevicePlatformOS ID { get; }
        [RestProperty()] public DevicePlatformType Type { get; }
        [RestProperty()] public string Language { get; }
        [RestProperty(Searchable = true)] public string Name { get; }
        [RestProperty()] public Version Version { get; }
        [RestProperty()] public DevicePlatformArchitecture Architecture { get; }
        
        #endregion
    }
}
