/*
 * Checks the library's static helpers and one updater check. It covers RC4 on bytes and on
 * strings, and conversion between UTC times and the device's tick count. It also covers hex and
 * MD5 text forms, and the HX updater refusing a missing file before it sends anything to the
 * device.
 */
using System;
using System.IO;
using System.Text;
using SelbeRix.FirmwareUpdate;
using Xunit;

namespace SelbeRix.Tests
{
    public class HelperTests
    {
        [Fact]
        public void Rc4EncryptsAndDecryptsBothWays()
        {
            byte[] key = Encoding.ASCII.GetBytes("Key");
            byte[] encrypted = RC4.Encrypt(key, Encoding.ASCII.GetBytes("Plaintext"));

            // The ciphertext is compared as lower-case hex. Decrypting with the same key gives the
            // text back, since RC4 applies the same keystream both ways.
            Assert.Equal("bbf316e8d940af0ad3", Utility.ByteArrayToString(encrypted));
            Assert.Equal("Plaintext", Encoding.ASCII.GetString(RC4.Decrypt(key, encrypted)));
            Assert.Equal("Selbe Rix", RC4.Decrypt("key", RC4.Encrypt("key", "Selbe Rix")));
        }

        [Fact]
        public void DorribexTimeCountsSixteenthsOfSecondsSince1970()
        {
            // One minute is 60 * 256 ticks, so the count runs at 256 ticks a second from 1970.
            Assert.Equal(60ul * 256, Utility.GetDorribexTimeFromUtcDateTime(new DateTime(1970, 1, 1, 0, 1, 0)));
            // The 128 extra ticks, half a second, don't show in the DateTime returned.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 1, 0), Utility.ConvertDorribexTimeToUtcDateTime(60 * 256 + 128));
            // Reads the first six bytes little-endian and ignores the seventh.
            Assert.Equal(0x060504030201ul, Utility.GetJalmerixTimeFromRawData(new byte[] { 1, 2, 3, 4, 5, 6, 7 }));
        }

        [Fact]
        public void HexAndMd5Forms()
        {
            // Lower-case hex, with two spaces between the fourth and fifth bytes.
            Assert.Equal("0102030a  ff", Utility.GetHexStringFromBytes(new byte[] { 1, 2, 3, 10, 255 }));
            Assert.Equal("0aff", Utility.ByteArrayToString(new byte[] { 10, 255 }));
            // Parsing accepts upper- and lower-case digits. MD5Hash returns upper-case hex for a
            // string and for its bytes alike.
            Assert.Equal(new byte[] { 0x0a, 0x12, 0xEF, 0x34 }, Utility.StringToByteArray("0a12EF34"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utility.MD5Hash("abc"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utility.MD5Hash(Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void UpdaterRefusesAMissingFileBeforeSendingAnything()
        {
            using (var bench = new Bench("HX0001"))
            {
                var updater = new HXFirmwareUpdater(bench.Manager.GetDevice("HX0001"));
                string missing = Path.Combine(Path.GetTempPath(), "missing", "HX_2_1_0.txt");

                var error = Assert.Throws<InvalidOperationException>(() => updater.FlashFirmware(missing, (p, s) => { }));
                Assert.Equal("Firmware File doesn't exist", error.Message);
                Assert.Empty(bench.Device("HX0001").Received);
            }
        }
    }
}
