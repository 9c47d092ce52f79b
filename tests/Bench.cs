using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelbeRix;
using StandIn;
using Xunit;

// The bus is one for the process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeRix.Tests
{
    /// <summary>
    /// A device manager with the device stand-ins a test plugs; unplugs them all at the end.
    /// </summary>
    sealed class Bench : IDisposable
    {
        public readonly DorribexDeviceManager Manager = new DorribexDeviceManager();
        public readonly List<DorribexDeviceEventArgs> Events = new List<DorribexDeviceEventArgs>();
        readonly List<DeviceStandIn> _devices = new List<DeviceStandIn>();

        public Bench(params string[] serials) : this(serials, new string[0]) { }

        public Bench(string[] serials, string[] bootloaderSerials)
        {
            foreach (string serial in serials) Plug(serial);
            foreach (string serial in bootloaderSerials) Plug(serial, true);
            Manager.DeviceConnectionEvent += (sender, e) => Events.Add(e);
            Manager.Init();
        }

        public DeviceStandIn Plug(string serial, bool bootloader = false)
        {
            var device = new DeviceStandIn(serial) { Bootloader = bootloader };
            _devices.Add(device);
            UsbBus.Plug(device);
            return device;
        }

        public DeviceStandIn Device(string serial)
        {
            return _devices.Single(d => d.Serial == serial);
        }

        public DorribexDeviceCommandExecutor Executor(string serial)
        {
            return new DorribexDeviceCommandExecutor(Manager.GetDevice(serial));
        }

        public void Dispose()
        {
            Manager.Uninit();
            foreach (DeviceStandIn device in _devices) UsbBus.Unplug(device);
        }

        /// <summary>
        /// A new file of that name and text in a folder of its own.
        /// </summary>
        public static string WriteFile(string name, string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
