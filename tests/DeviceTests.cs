using System.Linq;
using System.Text;
using LibUsbDotNet;
using SelbeRix.Exceptions;
using SelbeRix.HID;
using StandIn;
using Xunit;

namespace SelbeRix.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ManagerFindsAnnouncesAndClosesCdcDevices()
        {
            using (var bench = new Bench("HX0001", "HX0002"))
            {
                Assert.Equal(new[] { "HX0001", "HX0002" }, bench.Manager.GetAllDevices().Select(d => d.Serial).OrderBy(s => s));
                Assert.True(bench.Manager.GetDevice("HX0002").IsOpen);
                Assert.True(bench.Manager.GetDevice("HX0002").IsCDC);
                Assert.Null(bench.Manager.GetDevice("HX9999"));
                // The handler was attached before Init and two events arrived, so Init raises one
                // event for each device already present.
                Assert.Equal(2, bench.Events.Count);

                DeviceStandIn third = bench.Plug("HX0003");
                Assert.Equal(DorribexDeviceConnectionType.Connected, bench.Events.Last().ConnectionType);
                Assert.Equal("HX0003", bench.Events.Last().SelbeRixDevice.Serial);
                Assert.Equal(third.Location, bench.Manager.GetDevice("HX0003").DeviceLocation);

                UsbBus.Unplug(third);
                Assert.Equal(DorribexDeviceConnectionType.Disconnected, bench.Events.Last().ConnectionType);
                Assert.Null(bench.Manager.GetDevice("HX0003"));

                // The device is taken before Uninit so its state can be checked afterwards.
                // Bench.Dispose calls Uninit again later, and that second call must not throw.
                UsbDevice usbDevice = UsbDevice.AllDevices.First().Device;
                bench.Manager.Uninit();
                Assert.False(usbDevice.IsOpen);
                Assert.Empty(bench.Manager.GetAllDevices());
            }
        }

        [Fact]
        public void ManagerFollowsBootloaderDevices()
        {
            using (var bench = new Bench(new string[0], new[] { "BSL1" }))
            {
                ISelbeRixDevice listed = Assert.Single(bench.Manager.GetAllDevices());
                Assert.False(listed.IsCDC);
                Assert.Equal(bench.Device("BSL1").PhysicalObjectName, listed.Serial);
                // An executor command to a bootloader device fails with LibUsbDotNet's
                // UsbException.
                Assert.Throws<UsbException>(() => new DorribexDeviceCommandExecutor(listed).Identify());

                var hidManager = new HidManager();
                int changes = 0;
                hidManager.HidDeviceListChanged += (sender, e) => changes++;
                hidManager.Init();

                DeviceStandIn second = bench.Plug("BSL2", true);
                // Init found BSL1 without raising a change. Plugging BSL2 raises one change, and
                // the list then holds both devices.
                Assert.Equal(1, changes);
                Assert.Equal(2, hidManager.HidDevices.Count);
                Assert.Equal(DorribexDeviceConnectionType.Connected, bench.Events.Last().ConnectionType);
                Assert.Equal(second.PhysicalObjectName, bench.Events.Last().SelbeRixDevice.Serial);
                Assert.Equal(second.Location, bench.Manager.GetDevice(second.PhysicalObjectName).DeviceLocation);

                UsbBus.Unplug(second);
                Assert.Equal(2, changes);
                Assert.Equal(DorribexDeviceConnectionType.Disconnected, bench.Events.Last().ConnectionType);
                Assert.DoesNotContain(bench.Manager.GetAllDevices(), d => d.Serial == second.PhysicalObjectName);

                // After Unint the HidManager raises no more list changes, so plugging BSL3 leaves
                // the count at 2.
                hidManager.Unint();
                bench.Plug("BSL3", true);
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void DeviceSendsFramesAndTimesOut()
        {
            using (var bench = new Bench("HX0001"))
            {
                var device = (SelbeRixDevice)bench.Manager.GetDevice("HX0001");
                bench.Device("HX0001").BatteryLevel = 42;

                // The reply echoes the command letters, then the battery level with its top bit
                // set (42 becomes 0xAA), then the carriage return.
                Assert.Equal(new byte[] { (byte)'?', (byte)'L', 0x80 | 42, (byte)'\r' }, device.SendCommand(Encoding.ASCII.GetBytes("?L\r")));
                // Asking for 515 bytes makes SendCommand wait for a reply of that full length
                // instead of a short one.
                byte[] page = device.SendCommand(new byte[] { (byte)'?', (byte)'G', 0, 0, 0, 0, (byte)'\r' }, 515);
                Assert.Equal(515, page.Length);
                Assert.Equal((byte)'\r', page[514]);

                // The device never answers a restart
                Assert.Throws<CommandTimeoutException>(() => device.SendCommand(Encoding.ASCII.GetBytes("!<\r")));
                // A timeout leaves the device closed, yet the next SendCommand still gets its
                // 4-byte reply, so sending opens the device again.
                Assert.False(device.IsOpen);
                Assert.Equal(4, device.SendCommand(Encoding.ASCII.GetBytes("?L\r")).Length);

                // A reply in packets of 32 bytes takes 17 reads
                bench.Device("HX0001").PacketSize = 32;
                // 515 bytes in 32-byte packets arrive as 16 full packets carrying 512 bytes plus a
                // 17th carrying the last 3. The joined reply matches the one read in a single
                // packet.
                Assert.Equal(page, device.SendCommand(new byte[] { (byte)'?', (byte)'G', 0, 0, 0, 0, (byte)'\r' }, 515));
            }
        }
    }
}
