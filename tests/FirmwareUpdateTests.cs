using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelbeRix.FirmwareUpdate;
using SelbeRix.Model;
using StandIn;
using Xunit;

namespace SelbeRix.Tests
{
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Flashes, and gives what notify got up to 100 or -1.
        /// </summary>
        static List<Tuple<int, string>> Flash(IFirmwareUpdater updater, string path)
        {
            // A BlockingCollection is used because notify may be called from a thread other than
            // the test's.
            var notes = new BlockingCollection<Tuple<int, string>>();
            updater.FlashFirmware(path, (percentage, status) => notes.Add(Tuple.Create(percentage, status)));
            var got = new List<Tuple<int, string>>();
            Tuple<int, string> note;
            // Waits up to 60 seconds for each note. If the updater goes silent, the loop ends with
            // whatever arrived so far.
            while (notes.TryTake(out note, TimeSpan.FromSeconds(60)))
            {
                got.Add(note);
                if (note.Item1 == 100 || note.Item1 == -1) break;
            }
            return got;
        }

        [Fact]
        public void HxUpdateWritesTheFirmwareThroughThePartitions()
        {
            using (var bench = new Bench("HX0001"))
            {
                DeviceStandIn device = bench.Device("HX0001");
                string path = Bench.WriteFile("HX_2_1_0.txt", FirmwareFileTests.Txt);

                // A good flash reports only 0 at the start and 100 at the end.
                Assert.Equal(new[] { 0, 100 }, Flash(new HXFirmwareUpdater(bench.Manager.GetDevice("HX0001")), path).Select(n => n.Item1));

                byte[] bin = FirmwareFileTests.Load(path).GetBin();
                byte[] encoded = DorribexFirmwareFile.encodeBin(bin);
                // Partition 1 holds the encoded image, not the raw one; the rest of the partition
                // is not checked.
                Assert.Equal(encoded, device.Partition(1).Take(encoded.Length));
                var info = new DorribexFWPartitionInformation(device.InfoEntry(1));
                Assert.Equal("2.1.0", info.DataReveision);
                Assert.Equal((uint)encoded.Length, info.DataLength);
                Assert.Equal(0x8400u, info.DataAddr);
                // MD5Hash gives upper-case hex, so the stored hashes are compared ignoring case.
                Assert.Equal(Utility.MD5Hash(encoded), info.DataEncodedMD5, ignoreCase: true);
                Assert.Equal(Utility.MD5Hash(bin), info.DataDecodedMD5, ignoreCase: true);
                // Pending is cleared and partition 1 flagged once the written image checks out.
                // Partition 3 stays erased because a .txt carries no Cypress image.
                Assert.False(info.Pending);
                Assert.Equal((byte)1, device.FlaggedPartition);
                Assert.All(device.Partition(3), b => Assert.Equal(0xFF, b));
                Assert.Equal("2.1.0", bench.Executor("HX0001").GetGeneralInformation().FirmwareRevision);
            }
        }

        [Fact]
        public void HxUpdateWritesTheRadioImageFromHxBsl200()
        {
            using (var bench = new Bench("HX0001", "HX0002"))
            {
                bench.Device("HX0002").HxBslRevision = "1.9.0";
                string path = FirmwareFileTests.WriteHff(FirmwareFileTests.Txt, FirmwareFileTests.CyTxt);
                // The expected partition 3 content is the Cypress image, encoded the same way as
                // the main image.
                byte[] encoded = DorribexFirmwareFile.encodeBin(FirmwareFileTests.Load(path).GetCyBin());

                foreach (string serial in new[] { "HX0001", "HX0002" })
                    Assert.Equal(100, Flash(new HXFirmwareUpdater(bench.Manager.GetDevice(serial)), path).Last().Item1);

                Assert.Equal(encoded, bench.Device("HX0001").Partition(3).Take(encoded.Length));
                Assert.Equal(64u, new DorribexFWPartitionInformation(bench.Device("HX0001").InfoEntry(3)).DataAddr);
                // HX0002's flash still ends at 100, but its partition 3 is left erased.
                Assert.All(bench.Device("HX0002").Partition(3), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void HxUpdateReportsItsErrors()
        {
            using (var bench = new Bench("HX0001", "HX0002"))
            {
                // A file named for revision 1.0.6 gives no image, so the update reports -1 with a
                // message and nothing is flagged.
                List<Tuple<int, string>> notes = Flash(new HXFirmwareUpdater(bench.Manager.GetDevice("HX0001")), Bench.WriteFile("HX_1_0_6.txt", FirmwareFileTests.Txt));
                Assert.Equal(-1, notes.Last().Item1);
                Assert.NotEmpty(notes.Last().Item2);
                Assert.Null(bench.Device("HX0001").FlaggedPartition);

                // The firmware read back from the partition is not the one written
                bench.Device("HX0001").WornPartition = 1;
                // WornPartition makes partition 1 read back differently from what was written. The
                // info entry stays Pending and nothing is flagged.
                notes = Flash(new HXFirmwareUpdater(bench.Manager.GetDevice("HX0001")), Bench.WriteFile("HX_2_1_0.txt", FirmwareFileTests.Txt));
                Assert.Equal(-1, notes.Last().Item1);
                Assert.True(new DorribexFWPartitionInformation(bench.Device("HX0001").InfoEntry(1)).Pending);
                Assert.Null(bench.Device("HX0001").FlaggedPartition);

                ISelbeRixDevice unplugged = bench.Manager.GetDevice("HX0002");
                UsbBus.Unplug(bench.Device("HX0002"));
                notes = Flash(new HXFirmwareUpdater(unplugged), Bench.WriteFile("HX_2_1_0.txt", FirmwareFileTests.Txt));
                Assert.Equal(-1, notes.Last().Item1);
                Assert.NotEmpty(notes.Last().Item2);
                Assert.Null(bench.Device("HX0002").FlaggedPartition);
            }
        }

        [Fact]
        public void TiUpdateFlashesThroughTheBootloader()
        {
            using (var bench = new Bench("HX0001"))
            {
                DeviceStandIn device = bench.Device("HX0001");
                ISelbeRixDevice usbDevice = bench.Manager.GetDevice("HX0001");

                // A missing file throws from FlashFirmware itself rather than reporting through
                // notify, and nothing is sent.
                Assert.Throws<InvalidOperationException>(() => new TIFirmwareUpdater(usbDevice).FlashFirmware(Path.Combine(Path.GetTempPath(), "missing", "HX_2_1_0.txt"), (p, s) => { }));
                Assert.Empty(device.Received);

                var updater = new TIFirmwareUpdater(usbDevice);
                List<Tuple<int, string>> notes = Flash(updater, Bench.WriteFile("HX_2_1_0.txt", FirmwareFileTests.Txt));
                // Txt holds eight data bytes, six at 0x8400 and two at 0xFFFE, which gives the
                // final status.
                Assert.Equal(Tuple.Create(100, "8 bytes written"), notes.Last());
                Assert.Equal("!F", string.Concat(device.Received.Single().Take(2).Select(b => (char)b)));

                // Content with CRLF line ends: the caller's own file is flashed and kept
                string crlf = FirmwareFileTests.Txt.Replace("\n", "\r\n");
                string path = Bench.WriteFile("HX_2_1_0.txt", crlf);
                Assert.Equal(Tuple.Create(100, "8 bytes written"), Flash(updater, path).Last());
                // Waits half a second before checking, so a file removed after the final note
                // would show as gone.
                System.Threading.Thread.Sleep(500);
                Assert.True(File.Exists(path));
                // The same CRLF content packed in an .hff flashes the same eight bytes.
                Assert.Equal(Tuple.Create(100, "8 bytes written"), Flash(updater, FirmwareFileTests.WriteHff(crlf)).Last());
            }
        }

        [Fact]
        public void TiUpdateTriesOnceMoreThenReportsTheFailure()
        {
            using (var bench = new Bench("HX0001"))
            {
                // Each section holds ZZ, which is not a hex byte.
                string path = Bench.WriteFile("HX_2_1_0.txt", "@8400\nZZ\n@8500\nZZ\n@8600\nZZ\n@FFFE\n00 84\nq\n");
                var watch = System.Diagnostics.Stopwatch.StartNew();

                List<Tuple<int, string>> notes = Flash(new TIFirmwareUpdater(bench.Manager.GetDevice("HX0001")), path);
                // A single note arrives, the failure: no 0 is reported before it, and the first
                // failed run reports nothing.
                Assert.Equal(Tuple.Create(-1, "Section 3 holds a bad byte"), notes.Single());
                // Two runs, each after the three seconds given to the bootloader
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(6));
            }
        }
    }
}
