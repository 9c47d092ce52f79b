// Stand-in for USBClass, the Windows USB enumeration library that HidManager uses for the devices
// in their bootloader (HID, VID 0x2047 PID 0x200): only the members SelbeRix calls, over the
// UsbBus of this folder, which also sends WM_DEVICECHANGE to the registered window.
using System;
using System.Collections.Generic;
using StandIn;

namespace SelbeRix.HID
{
    public class USBClass
    {
        public class DeviceProperties
        {
            public string DevicePhysicalObjectName;
            public string DeviceLocation;
        }

        public class USBDeviceEventArgs : EventArgs
        {
        }

        public event EventHandler<USBDeviceEventArgs> USBDeviceAttached;

        public event EventHandler<USBDeviceEventArgs> USBDeviceRemoved;

        internal IntPtr WindowHandle { get; private set; }

        /// <summary>
        /// Registers, or unregisters, this object and its window for the HID arrivals and removals.
        /// </summary>
        public bool RegisterForDeviceChange(bool register, IntPtr windowHandle)
        {
            WindowHandle = windowHandle;
            UsbBus.RegisterHid(this, register);
            return true;
        }

        /// <summary>
        /// Adds the plugged HID devices of that vendor and product to the list.
        /// </summary>
        public static bool GetUSBDevice(uint vid, uint pid, List<DeviceProperties> list, bool getComPort)
        {
            if (vid != UsbBus.Vendor || pid != UsbBus.BootloaderProduct) return false;

            List<DeviceStandIn> devices = UsbBus.BootloaderDevices();
            foreach (DeviceStandIn device in devices)
                list.Add(new DeviceProperties { DevicePhysicalObjectName = device.PhysicalObjectName, DeviceLocation = device.Location });
            return devices.Count > 0;
        }

        internal void Raise(bool arrival)
        {
            (arrival ? USBDeviceAttached : USBDeviceRemoved)?.Invoke(this, new USBDeviceEventArgs());
        }
    }
}
