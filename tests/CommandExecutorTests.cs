using System;
using System.Linq;
using SelbeRix.Exceptions;
using SelbeRix.Model;
using StandIn;
using Xunit;

namespace SelbeRix.Tests
{
    public class CommandExecutorTests
    {
        [Fact]
        public void ReadsIdentityAndBattery()
        {
            using (var bench = new Bench("HX0001"))
            {
                bench.Device("HX0001").BatteryLevel = 57;
                bench.Device("HX0001").RcRevision = "RC7";
                bench.Device("HX0001").HxBslRevision = "2.3.1";

                DorribexDeviceGeneralInformation information = bench.Executor("HX0001").GetGeneralInformation();
                Assert.Equal("HXSMART", information.Model);
                Assert.Equal("HX0001", information.SerialNumber);
                Assert.Equal("1.0.0", information.HardwareRevision);
                Assert.Equal("1.0.7", information.FirmwareRevision);
                Assert.Equal("RC7", information.FirmwareRcRevision);
                Assert.Equal("2.3.1", information.HxBslRevision);
                Assert.Equal(57u, bench.Executor("HX0001").GetBatteryLevel());
            }
        }

        [Fact]
        public void ReadsAndSetsTheClock()
        {
            using (var bench = new Bench("HX0001"))
            {
                DorribexDeviceCommandExecutor executor = bench.Executor("HX0001");
                DateTime deviceTime = Utility.ConvertDorribexTimeToUtcDateTime(executor.GetClock());
                Assert.InRange((DateTime.UtcNow - deviceTime).TotalSeconds, -1, 5);

                // The time is converted at 256 ticks a second, so set + 256 * 5 below allows five
                // seconds of running between setting the clock and reading it back.
                ulong set = Utility.GetDorribexTimeFromUtcDateTime(new DateTime(2020, 5, 17, 10, 0, 0));
                executor.SetClock(set);
                Assert.InRange(executor.GetClock(), set, set + 256 * 5);
            }
        }

        [Fact]
        public void IdentifiesResetsRestartsAndEntersTheBootloader()
        {
            using (var bench = new Bench("HX0001"))
            {
                DorribexDeviceCommandExecutor executor = bench.Executor("HX0001");
                executor.Identify();
                executor.Reset();
                executor.Restart();
                executor.EnterBSL();

                // Each call sends one frame, and its first two bytes are the command letters. In
                // call order: Identify '?~', Reset '!R', Restart '!<', EnterBSL '!F'.
                Assert.Equal(new[] { "?~", "!R", "!<", "!F" }, bench.Device("HX0001").Received.Select(f => ((char)f[0]).ToString() + (char)f[1]));
            }
        }

        [Fact]
        public void ReadsAndSetsTheDefaultUser()
        {
            using (var bench = new Bench("HX0001"))
            {
                bench.Executor("HX0001").SetDefaultUser(0x01020304);
                Assert.Equal(0x01020304u, bench.Executor("HX0001").GetDefaultUser());
            }
        }

        [Fact]
        public void ReadsAndWritesPartitions()
        {
            using (var bench = new Bench("HX0001"))
            {
                DorribexDeviceCommandExecutor executor = bench.Executor("HX0001");
                DorribexFWPartitionInformation current = executor.GetFwPartitionInfo();
                Assert.Equal(1u, current.PartitionId);
                Assert.Equal("firmware", current.PartitionType);
                Assert.Equal(256u, current.PartitionSize);
                Assert.Equal("1.0.7", current.DataReveision);
                // The setter takes bare digits and stores them dotted, so "123" reads back as
                // "1.2.3".
                current.DataReveision = "123";
                Assert.Equal("1.2.3", current.DataReveision);

                // 512 bytes make one page, written as 16 chunks of 32 after seeking to page 3 of
                // partition 2.
                byte[] data = Enumerable.Range(0, 512).Select(i => (byte)i).ToArray();
                executor.OpenPartition(2);
                executor.ErasePart();
                executor.SeekPart(3);
                for (int i = 0; i < data.Length; i += 32)
                    executor.WritePart(data.Skip(i).Take(32).ToArray());
                executor.SeekPart(3);
                // Each read returns one 512-byte page and moves on. The first read gives page 3;
                // the next gives page 4, still all 0xFF after the erase.
                Assert.Equal(data, executor.ReadPart());
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 512), executor.ReadPart());
                executor.FlagPart(2);

                // Seek counts in 512-byte pages, so page 3 starts at byte 1536 of the partition.
                Assert.Equal(data, bench.Device("HX0001").Partition(2).Skip(3 * 512).Take(512));
                Assert.Equal((byte)2, bench.Device("HX0001").FlaggedPartition);
                // A 31-byte write is refused with InvalidOperationException, while the 32-byte
                // writes above succeed.
                Assert.Throws<InvalidOperationException>(() => executor.WritePart(new byte[31]));
            }
        }

        [Fact]
        public void ErrorRepliesAreRetriedButUsbExceptionsAreNot()
        {
            using (var bench = new Bench("HX0001"))
            {
                DeviceStandIn device = bench.Device("HX0001");

                var error = Assert.Throws<InvalidOperationException>(() => bench.Executor("HX0001").OpenPartition(9));
                Assert.Equal("Error returned from the device: The page part asked does not exist (0123)", error.Message);
                // One call produced five frames, so the error reply led to four more sends before
                // the exception was thrown.
                Assert.Equal(5, device.Received.Count);

                // No partition is open: the short error reply never reaches the 515 bytes asked for
                Assert.Throws<CommandTimeoutException>(() => bench.Executor("HX0001").ReadPart());
                // Only one more frame arrives: the timeout is thrown after a single send, with no
                // retry.
                Assert.Equal(6, device.Received.Count);
            }
        }
    }
}
