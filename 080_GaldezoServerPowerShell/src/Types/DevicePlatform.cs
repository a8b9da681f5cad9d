/*
 * Describes a device platform: OS, type, language, name, version and architecture. Unlike the
 * other wrappers, it derives from no Entity base and has no GetData, so it only exposes the API
 * values.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
    using API = Galdezo.API.Server.V3;
    
    public class DevicePlatform
    {
        private readonly API.DevicePlatform devicePlatform;

        #region Properties

        /// <summary>
        /// ID is an OS enum value, not a Guid or string.
        /// </summary>
        public API.DevicePlatformOS ID => devicePlatform.ID;
        public API.DevicePlatformType Type => devicePlatform.Type;
        public string Language => devicePlatform.Language;
        public string Name => devicePlatform.Name;
        public Version Version => devicePlatform.Version;
        public API.DevicePlatformArchitecture Architecture => devicePlatform.Architecture;

        #endregion Properties

        #region Constructors

        internal DevicePlatform(API.DevicePlatform value) => this.devicePlatform = value;

        #endregion Constructors
    }
}
