/*
 * Keeps a list of connected HID devices that match two fixed IDs and rebuilds it when devices
 * change. The constructor creates a notify window, Init fills the list, hooks the USBClass attach
 * and remove events and registers that window for device-change notices, and Unint undoes these
 * steps. Each window message rescans the devices and raises HidDeviceListChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace SelbeRix.HID
{
    public class HidManager
    {
        nint _deviceNotificationHandle = default(IntPtr);

        List<USBClass.DeviceProperties> _hidDevices = new();

        /// <summary>
        /// Returns the live list rather than a copy, so readers see it cleared and refilled on
        /// every rescan.
        /// </summary>
        public IList<USBClass.DeviceProperties> HidDevices => _hidDevices;

        USBClass usbClass = new();

        SafeFileHandle _hidHandle = default;

        public event EventHandler HidDeviceListChanged;

        NotifyNativeWindow _nativeWindow = null;

        public HidManager()
        {
            _nativeWindow = new NotifyNativeWindow(OnHandleChangeDelegate, OnDeviceChangeDelegate);
        }

        public void Init()
        {
            try
            {
                DetectHid();

                usbClass.USBDeviceAttached += usbClass_USBDeviceAttached;
                usbClass.USBDeviceRemoved += usbClass_USBDeviceRemoved;

                usbClass.RegisterForDeviceChange(true, _nativeWindow.Handle);
            }
            catch
            {

            }
        }

        public void Unint()
        {
            try
            {
                _hidDevices.Clear();
                usbClass.USBDeviceAttached -= usbClass_USBDeviceAttached;
                usbClass.USBDeviceRemoved -= usbClass_USBDeviceRemoved;

                usbClass.RegisterForDeviceChange(false, _nativeWindow.Handle);
            }
            catch
            {

            }
        }

        void usbClass_USBDeviceRemoved(object sender, USBClass.USBDeviceEventArgs e)
        {
            // The attach and remove handlers only rescan; they do not raise HidDeviceListChanged.
            DetectHid();
        }

        void usbClass_USBDeviceAttached(object sender, USBClass.USBDeviceEventArgs e)
        {
            DetectHid();
        }

        private bool DetectHid()
        {
            // The list is cleared before the scan, so a failed scan leaves it empty rather than
            // stale.
            _hidDevices.Clear();
            try
            {
                List<USBClass.DeviceProperties> listHidDeviceProperties = new();

                USBClass.GetUSBDevice(0x2047, 0x200, listHidDeviceProperties, false);

                _hidDevices.AddRange(listHidDeviceProperties);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void OnDeviceChangeDelegate(ref Message m)
        {
            _ = DetectHid();

            // Raised even when the scan failed, because its result is discarded.
            HidDeviceListChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnHandleChangeDelegate(IntPtr windowHandle) { }
    }
}
