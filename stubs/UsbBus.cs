// Stand-in for the USB bus and the operating system's device notifications: it plugs and unplugs
// DeviceStandIn objects in place of real devices. A device in its normal mode is a CDC device of
// the LibUsbDotNet stand-in; one in its bootloader is a HID device of the USBClass stand-in.
// STANDIN_USB_DEVICES (serials, comma separated) plugs blank CDC devices when the bus is first used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using SelbeRix.HID;

namespace StandIn
{
    public static class UsbBus
    {
        public const int Vendor = 0x2047;
        public const int CdcProduct = 0x836;
        public const int BootloaderProduct = 0x200;

        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private static readonly object _locker = new object();
        private static readonly List<DeviceStandIn> _plugged = new List<DeviceStandIn>();
        private static readonly List<Notifier> _notifiers = new List<Notifier>();
        private static readonly List<USBClass> _hidListeners = new List<USBClass>();
        private static int _portCount;

        static UsbBus()
        {
            string serials = Environment.GetEnvironmentVariable("STANDIN_USB_DEVICES") ?? string.Empty;
            foreach (string serial in serials.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Plug(new DeviceStandIn(serial.Trim()));
        }

        public static void Plug(DeviceStandIn device)
        {
            Notifier[] notifiers;
            USBClass[] hidListeners;
            lock (_locker)
            {
                _portCount++;
                device.Location = string.Format("Port_#{0:0000}.Hub_#0001", _portCount);
                device.PhysicalObjectName = string.Format("\\Device\\USBPDO-{0}", _portCount);
                device.PluggedIn(device.Bootloader ? null : new UsbRegistry(device, Vendor, CdcProduct));
                _plugged.Add(device);
                notifiers = _notifiers.ToArray();
                hidListeners = _hidListeners.ToArray();
            }
            Announce(device, true, notifiers, hidListeners);
        }

        public static void Unplug(DeviceStandIn device)
        {
            Notifier[] notifiers;
            USBClass[] hidListeners;
            lock (_locker)
            {
                if (!_plugged.Remove(device)) return;
                if (device.Registry != null) device.Registry.Device.Attached = false;
                notifiers = _notifiers.ToArray();
                hidListeners = _hidListeners.ToArray();
            }
            Announce(device, false, notifiers, hidListeners);
        }

        internal static UsbRegDeviceList CdcDevices()
        {
            lock (_locker)
            {
                return new UsbRegDeviceList(_plugged.Where(d => !d.Bootloader).Select(d => d.Registry).ToList());
            }
        }

        internal static List<DeviceStandIn> BootloaderDevices()
        {
            lock (_locker)
            {
                return _plugged.Where(d => d.Bootloader).ToList();
            }
        }

        internal static IDeviceNotifier OpenNotifier()
        {
            var notifier = new Notifier();
            lock (_locker) _notifiers.Add(notifier);
            return notifier;
        }

        internal static void RegisterHid(USBClass usbClass, bool register)
        {
            lock (_locker)
            {
                _hidListeners.Remove(usbClass);
                if (register) _hidListeners.Add(usbClass);
            }
        }

        // What the operating system would tell: LibUsbDotNet's notifiers for a CDC device; for a
        // HID device, USBClass's events and WM_DEVICECHANGE to each registered window.
        private static void Announce(DeviceStandIn device, bool arrival, Notifier[] notifiers, USBClass[] hidListeners)
        {
            if (!device.Bootloader)
            {
                var args = new DeviceNotifyEventArgs
                {
                    EventType = arrival ? EventType.DeviceArrival : EventType.DeviceRemoveComplete,
                    Device = new UsbDeviceNotifyInfo { SerialNumber = device.Serial }
                };
                foreach (Notifier notifier in notifiers) notifier.Raise(args);
                return;
            }

            MethodInfo wndProc = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (USBClass usbClass in hidListeners)
            {
                usbClass.Raise(arrival);
                NativeWindow window = NativeWindow.FromHandle(usbClass.WindowHandle);
                if (window == null) continue;
                // lParam is zero here, whereas Windows passes a pointer to a DEV_BROADCAST_HDR
                // with these two events, so code that reads that structure finds none.
                Message message = Message.Create(usbClass.WindowHandle, WM_DEVICECHANGE,
                    (IntPtr)(arrival ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE), IntPtr.Zero);
                // Calls the window's WndProc directly on the thread that plugs or unplugs, where
                // Windows delivers the message through the window's own thread.
                wndProc.Invoke(window, new object[] { message });
            }
        }

        private class Notifier : IDeviceNotifier
        {
            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

            public void Raise(DeviceNotifyEventArgs args)
            {
                OnDeviceNotify?.Invoke(this, args);
            }
        }
    }
}
