using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using StandIn;
using Xunit;

namespace SelbeRix.Tests
{
    public class SessionTests
    {
        static readonly DateTime Start = new DateTime(2020, 3, 1, 8, 0, 0);
        static readonly DateTime End = new DateTime(2020, 3, 1, 9, 0, 0);

        static byte[] Time(DateTime time)
        {
            // The count's low six bytes in BitConverter's layout, which is little-endian on a
            // little-endian host.
            return BitConverter.GetBytes(Utility.GetDorribexTimeFromUtcDateTime(time)).Take(6).ToArray();
        }

        // Pages first..first+count-1 of one session, as the device records them
        static void Store(DeviceStandIn device, uint first, uint count, DateTime start, DateTime end, DateTime idTime, bool marker = true)
        {
            for (uint p = first; p < first + count; p++)
            {
                byte[] page = Enumerable.Range(0, 512).Select(i => (byte)(i % 50)).ToArray();
                // Bytes 0-5 hold the end time on the session's last page and the start time on the
                // others. Bytes 6-9 hold the session's first page number, on every page.
                Time(p == first + count - 1 ? end : start).CopyTo(page, 0);
                BitConverter.GetBytes(first).CopyTo(page, 6);
                device.Pages[p] = page;
            }
            byte[] firstPage = device.Pages[first];
            if (marker)
            {
                // Bytes 10 and 11 are the marker; a session without it is reported with SessionId
                // corruption.
                firstPage[10] = (byte)'c';
                firstPage[11] = 0xd0;
            }
            // Bytes 16-21 hold the id time, 22-31 the software id and 36-39 the user id. The user
            // id is 7 plus the first page, giving 7 and 9 in the listing test.
            Time(idTime).CopyTo(firstPage, 16);
            Encoding.ASCII.GetBytes("SELBERIX01").CopyTo(firstPage, 22);
            BitConverter.GetBytes(7u + first).CopyTo(firstPage, 36);
        }

        [Fact]
        public void ListsReadsAndErasesSessions()
        {
            using (var bench = new Bench("HX0001"))
            {
                DeviceStandIn device = bench.Device("HX0001");
                Store(device, 0, 2, Start, End, Start);
                Store(device, 2, 3, Start.AddDays(1), End.AddDays(1), Start.AddDays(1));
                DorribexDeviceCommandExecutor executor = bench.Executor("HX0001");

                var sessions = executor.GetSessions();
                // Newest first: the session starting at page 2 ends at 4, and the one at page 0
                // ends at 1.
                Assert.Equal(new uint[] { 2, 0 }, sessions.Select(s => s.StartPage));
                Assert.Equal(new uint[] { 4, 1 }, sessions.Select(s => s.EndPage));
                Assert.Equal(3u, sessions[0].PageCount);
                Assert.Equal(Utility.GetDorribexTimeFromUtcDateTime(Start.AddDays(1)), sessions[0].StartTimestamp);
                Assert.Equal(Utility.GetDorribexTimeFromUtcDateTime(End), sessions[1].EndTimestamp);
                Assert.Equal(Utility.GetDorribexTimeFromUtcDateTime(Start), sessions[1].SessionId.Timestamp);
                Assert.Equal("SELBERIX01", sessions[1].SessionId.SoftwareId);
                Assert.Equal(new uint[] { 9, 7 }, sessions.Select(s => s.SessionId.UserId));
                Assert.All(sessions, s => Assert.Equal(SessionCorruptionType.None, s.CorruptionType));
                Assert.Equal(device.Pages[3], executor.GetPage(3));
                // ToString prints the start timestamp as a UTC date and time.
                Assert.Contains("StartTimestamp DateUtc:2020-03-02 08:00:00", sessions[0].ToString());

                executor.Erase();
                Assert.Empty(executor.GetSessions());
                // After Erase no session is found and pages read as 0xFF.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 512), executor.GetPage(3));
            }
        }

        [Fact]
        public async Task SessionsWithBadDatesOrMarkerGetTheirCorruptionType()
        {
            using (var bench = new Bench("HX0001"))
            {
                DeviceStandIn device = bench.Device("HX0001");
                DateTime old = new DateTime(2010, 1, 1);
                // From page 0 up: an old start, an end 30 days ahead, an old id time, no marker,
                // and a good session. The listing is newest first, so the expected types run from
                // page 8 down to page 0.
                Store(device, 0, 2, old, End, Start);
                Store(device, 2, 2, Start, DateTime.UtcNow.AddDays(30), Start);
                Store(device, 4, 2, Start, End, old);
                Store(device, 6, 2, Start, End, Start, marker: false);
                Store(device, 8, 2, Start, End, Start);

                Assert.Equal(new[] { SessionCorruptionType.None, SessionCorruptionType.SessionId, SessionCorruptionType.SessionIdTimestamp,
                                     SessionCorruptionType.EndDate, SessionCorruptionType.StartDate },
                             bench.Executor("HX0001").GetSessions().Select(s => s.CorruptionType).ToArray());

                // A last page that says its session starts above it: the walk goes on below it
                Store(device, 10, 1, Start, End, Start);
                // Page 10's first-page field says 20, which is above page 10 itself.
                BitConverter.GetBytes(20u).CopyTo(device.Pages[10], 6);
                Task<List<SessionInformation>> listing = Task.Run(() => bench.Executor("HX0001").GetSessions());
                // WhenAny with a ten-second delay turns a walk that never ends into a failed
                // assertion instead of a hung run.
                Assert.Same(listing, await Task.WhenAny(listing, Task.Delay(TimeSpan.FromSeconds(10))));
                List<SessionInformation> sessions = await listing;
                // The odd session is listed as starting at 20, and the walk then carries on from
                // page 8's session down to page 0.
                Assert.Equal(new uint[] { 20, 8, 6, 4, 2, 0 }, sessions.Select(s => s.StartPage));
                Assert.Equal(SessionCorruptionType.StartDate, sessions[0].CorruptionType);
            }
        }

        // Clears the last page from byte 100 and puts there the CRC of the pages' data up to it
        static ushort Seal(params byte[][] pages)
        {
            byte[] last = pages.Last();
            // Clears the record area. The CRC below reads only bytes 10-99 of the last page, so
            // the clearing doesn't change it.
            Array.Clear(last, 100, 412);
            var crc = new CRC.CRC(0);
            // Earlier pages count from byte 10 to the end (502 bytes) and the last page from byte
            // 10 to 99 (90 bytes). page == last compares references, so only the last array is cut
            // short.
            foreach (byte[] page in pages) crc.CrcInputDataArray(page.Skip(10).Take(page == last ? 90 : 502).ToArray());
            ushort value = crc.GetCrcValue();
            // The record at byte 100 is 0x63, 0xF2, four zero bytes, then the CRC with its low
            // byte first.
            new byte[] { 0x63, 0xF2, 0, 0, 0, 0, (byte)value, (byte)(value >> 8) }.CopyTo(last, 100);
            return value;
        }

        [Fact]
        public void ChecksTheSessionCrc()
        {
            var crc = new CRC.CRC(0);
            crc.CrcInputDataArray(Encoding.ASCII.GetBytes("123456789"));
            // This fixed input and value pin down which CRC the class computes when started at 0.
            Assert.Equal(0x31C3, crc.GetCrcValue());

            using (var bench = new Bench("HX0001"))
            {
                DeviceStandIn device = bench.Device("HX0001");
                Store(device, 0, 3, Start, End, Start);
                byte[] last = device.Pages[2];
                // A three-page session at page 0: two full pages and 90 bytes of the third feed
                // the CRC.
                ushort value = Seal(device.Pages[0], device.Pages[1], last);

                DorribexDeviceCommandExecutor executor = bench.Executor("HX0001");
                SessionInformation session = executor.GetSessions().Single();
                var verification = new DorribexSessionVerification(session);
                Action feed = () =>
                {
                    // Reset runs before each pass so the pages of an earlier pass don't carry into
                    // the next CRC.
                    verification.Reset();
                    for (uint p = session.StartPage; p <= session.EndPage; p++) verification.FeedPage(executor.GetPage(p));
                };

                feed();
                Assert.Equal(1, verification.IsValid());
                Assert.Equal(value, verification.CrcValue());

                // Flips a bit in the stored CRC's low byte, so the record is still found but its
                // CRC doesn't match.
                last[106] ^= 0x01;
                feed();
                Assert.Equal(-1, verification.IsValid());
                Assert.Equal(DorribexDeviceErrorCodeContants.HSAPIUSB_HSV_INV_CRC, verification.CrcCode());

                // Zeroing the record's first byte makes the verification find no CRC at all.
                last[100] = 0;
                feed();
                Assert.Equal(-1, verification.IsValid());
                Assert.Equal(DorribexDeviceErrorCodeContants.HSAPIUSB_HSV_NO_CRC, verification.CrcCode());

                // A session of one page: its first page is its last
                Store(device, 3, 1, Start.AddDays(1), End.AddDays(1), Start.AddDays(1));
                value = Seal(device.Pages[3]);
                // First is the newest session, the one-page session at page 3. Its only page is
                // both first and last, so 90 bytes feed the CRC.
                session = executor.GetSessions().First();
                Assert.Equal(3u, session.EndPage);
                verification = new DorribexSessionVerification(session);
                verification.FeedPage(executor.GetPage(3));
                Assert.Equal(1, verification.IsValid());
                Assert.Equal(value, verification.CrcValue());
            }
        }
    }
}
