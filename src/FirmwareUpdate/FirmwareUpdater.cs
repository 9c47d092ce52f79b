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
