using SelbeRix.Exceptions;

namespace SelbeRix
{
    /// <summary>
    /// A HID device is the device in its bootloader. Only the TI updater's native tool talks to
    /// it, and that tool opens the device itself, so this object is never open and takes no
    /// command.
    /// </summary>
    public partial class DorribexHidDevice
    {
        public bool IsOpen { get { return false; } }

        public void Open() { }

        public void Close() { }

        public byte[] SendCommand(byte[] command)
        {
            throw new UsbException(string.Format("The device [{0}] is in its bootloader and takes no command", Serial));
        }

        public byte[] SendCommand(byte[] command, int expectedReadByteCount)
        {
            return SendCommand(command);
        }
    }
}
