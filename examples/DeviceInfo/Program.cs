/*
 * Prints each device the manager reports after Init with its serial and location. Only for CDC
 * devices does it build a command executor that reads identity, battery, clock, default user and
 * the session list. Uninit runs once every device is printed.
 */
using System;
using SelbeRix;

namespace DeviceInfo
{
    /// <summary>
    /// Lists the connected devices with what each one tells about itself.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var manager = new DorribexDeviceManager();
            manager.Init();

            var devices = manager.GetAllDevices();
            // With no device the loop below does nothing, so after this line the program goes
            // straight to Uninit.
            if (devices.Count == 0)
                Console.WriteLine("No device connected");

            foreach (ISelbeRixDevice device in devices)
            {
                Console.WriteLine("Device {0} at {1}", device.Serial, device.DeviceLocation);
                if (!device.IsCDC)
                    continue;

                // One executor per device, built only after the IsCDC check, so every command
                // below goes to a CDC device.
                var executor = new DorribexDeviceCommandExecutor(device);
                DorribexDeviceGeneralInformation information = executor.GetGeneralInformation();
                Console.WriteLine("  Model {0}, hardware {1}, firmware {2}, RC {3}, HxBSL {4}",
                    information.Model, information.HardwareRevision, information.FirmwareRevision, information.FirmwareRcRevision, information.HxBslRevision);
                Console.WriteLine("  Battery {0}%", executor.GetBatteryLevel());
                Console.WriteLine("  Clock {0:yyyy-MM-dd HH:mm:ss} UTC", Utility.ConvertDorribexTimeToUtcDateTime(executor.GetClock()));
                Console.WriteLine("  Default user {0}", executor.GetDefaultUser());

                var sessions = executor.GetSessions();
                Console.WriteLine("  {0} session(s)", sessions.Count);
                foreach (SessionInformation session in sessions)
                    Console.WriteLine("    {0}, corruption: {1}", session, session.CorruptionType);
            }

            manager.Uninit();
        }
    }
}
