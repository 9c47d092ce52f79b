/*
 * Presents a HID-connected device through ISelbeRixDevice. It reports itself as not CDC and takes
 * its serial and location from the stored DeviceProperties.
 */
using static SelbeRix.HID.USBClass;

namespace SelbeRix
{
    public partial class DorribexHidDevice : ISelbeRixDevice
    {
        private DeviceProperties _deviceProperties;

        public DorribexHidDevice(DeviceProperties deviceProperties)
        {
            _deviceProperties = deviceProperties;
        }

        public bool IsCDC { get { return false; } }
        
        public string Serial
        {
            get { return _deviceProperties.DevicePhysicalObjectName; }
        }

        public string DeviceLocation
        {
            get {   return _deviceProperties.DeviceLocation; }
        }
    }
}
