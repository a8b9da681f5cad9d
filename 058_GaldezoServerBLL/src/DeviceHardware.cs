/*
 * Holds a device's manufacturer and model as read-only, searchable REST properties, copied from a
 * device record or passed in directly.
 */
using Galdezo.Rest;

using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class DeviceHardware
    {
        #region Constructor

        /// <summary>
        /// Both strings are copied as stored, null included.
        /// </summary>
        internal DeviceHardware(DAL.Device data)
        {
            Manufacturer = data.Manufacturer;
            Model = data.Model;
        }

        public DeviceHardware( string manufacturer, string model )
        {
            Manufacturer = manufacturer;
            Model = model;
        }

        #endregion

        #region Properties

        [RestProperty(Searchable = true)] public string Manufacturer { get; }
        [RestProperty(Searchable = true)] public string Model { get; }
        
        #endregion
    }
}
