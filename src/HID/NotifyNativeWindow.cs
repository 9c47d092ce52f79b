/*
 * Hidden native window that passes its owner each new window handle and every WM_DEVICECHANGE
 * message, by reference, ahead of default handling.
 */
using System;
using System.Windows.Forms;

namespace SelbeRix.HID
{
    /// <summary>
    /// Hidden window that receives the device-change messages for HidManager.
    /// </summary>
    public class NotifyNativeWindow : NativeWindow
    {
        const int WM_DEVICECHANGE = 0x0219;

        public delegate void HandleChangeDelegate(IntPtr windowHandle);

        public delegate void DeviceChangeDelegate(ref Message m);

        private readonly HandleChangeDelegate _onHandleChange;

        private readonly DeviceChangeDelegate _onDeviceChange;

        public NotifyNativeWindow(HandleChangeDelegate onHandleChange, DeviceChangeDelegate onDeviceChange)
        {
            // Both callbacks are stored before CreateHandle, since creating the handle calls
            // OnHandleChange, which invokes _onHandleChange at once.
            _onHandleChange = onHandleChange;
            _onDeviceChange = onDeviceChange;
            // Mono needs a caption
            CreateHandle(new CreateParams { Caption = string.Empty });
        }

        protected override void OnHandleChange()
        {
            _onHandleChange(Handle);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
                _onDeviceChange(ref m);

            // Runs for every message after the callback, so device changes still get default
            // handling.
            base.WndProc(ref m);
        }
    }
}
