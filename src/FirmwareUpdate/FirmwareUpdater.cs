using System;
using System.Runtime.InteropServices;

namespace SelbeRix.FirmwareUpdate
{
    public delegate void DelegateNotify(int percentage, string status);

    public interface IFirmwareUpdater
    {
        void FlashFirmware(string filePath, DelegateNotify del);
    }

    /// <summary>
    /// Loads the firmware file into Hff, so a missing or invalid file throws to the caller before
    /// anything is sent, then hands over to the updater's own FlashFirmware.
    /// </summary>
    public abstract class FirmwareUpdaterBase : IFirmwareUpdater
    {
        protected string FilePath { get; set; }

        protected DelegateNotify Delegate { get; private set; }

        protected DorribexFirmwareFile Hff { get; private set; }

        public void FlashFirmware(string filePath, DelegateNotify del)
        {
            FilePath = filePath;
            Delegate = del;
            Hff = new DorribexFirmwareFile();
            Hff.Init(filePath);
            FlashFirmware();
        }

        protected abstract void FlashFirmware();
    }

    /// <summary>
    /// Kernel32 entry points for loading FirmwareUpdate.dll by explicit path when plain DllImport
    /// fails.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
