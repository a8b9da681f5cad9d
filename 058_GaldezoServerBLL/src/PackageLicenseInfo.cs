/*
 * Read-only REST view of a license: name, type, unit and cost are copied once in the constructor
 * and never change afterwards.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource()]
    public class PackageLicenseInfo
    {
        [RestProperty()]
        public string Name { get; }

        [RestProperty()]
        public LicenseType Type { get; }

        [RestProperty()]
        public LicenseUnit Unit { get; }

        [RestProperty()]
        public string Cost { get; }

        /// <summary>
        /// Copies the values at construction, so later changes to the license do not show up here.
        /// </summary>
        internal PackageLicenseInfo(License license)
        {
            Name = license.Name;
            Type = license.Type;
            Unit = license.Unit;
            Cost = license?.Cost;
        }
    }
}
