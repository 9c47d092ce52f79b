/*
 * Loads DorribexFirmwareFile from TI-TXT files and from encrypted .hff files, then checks the
 * images and addresses it derives. WriteHff builds an .hff from chosen fields, which lets tests
 * pass in a Cypress text or a wrong MD5. Load calls Init, which has to run before any getter.
 * Files that fail their checks either throw InvalidOperationException from Init or give a null
 * image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace SelbeRix.Tests
{
    public class FirmwareFileTests
    {
        /// <summary>
        /// TI-TXT form: an @ line sets the address, the hex bytes after it follow on from there,
        /// and q ends the file.
        /// </summary>
        internal const string Txt = "@8400\n01 02 03 04\n05 06\n@FFFE\n00 84\nq\n";
        internal const string CyTxt = "1E9602AA0000\n:0000100004AABBCCDD00\n:000011000411223344FF\n";

        /// <summary>
        /// An .hff file: its fields as JSON, encrypted with the build's key.
        /// </summary>
        internal static string WriteHff(string txt, string cyTxt = null, string md5 = null)
        {
            // The md5 field is Utility.MD5Hash of txt unless a test passes a different value to
            // make the check fail.
            var fields = new Dictionary<string, string>
            {
                { "version", "3" }, { "revision", "2.1.0" }, { "date", "1700000000" }, { "description", "test" },
                { "txt", txt }, { "md5", md5 ?? Utility.MD5Hash(txt) }
            };
            if (cyTxt != null)
            {
                fields["cytxt"] = cyTxt;
                fields["cymd5"] = Utility.MD5Hash(cyTxt);
            }
            // The dictionary is serialised to JSON and encoded as UTF-8, then encrypted with a
            // 256-bit key in CBC mode with PKCS7 padding.
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(fields));
            using (var aes = new RijndaelManaged { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, IV = new byte[16] })
            {
                aes.Key = ("\0" + cle.CLE).Select(c => (byte)c).ToArray();
                byte[] encrypted = aes.CreateEncryptor().TransformFinalBlock(json, 0, json.Length);
                // WriteFile supplies a fresh folder and the HX.hff name. Its empty text is then
                // replaced by the encrypted bytes.
                string path = Bench.WriteFile("HX.hff", "");
                File.WriteAllBytes(path, encrypted);
                return path;
            }
        }

        internal static DorribexFirmwareFile Load(string path)
        {
            var file = new DorribexFirmwareFile();
            file.Init(path);
            return file;
        }

        [Fact]
        public void LoadsATiTxtFile()
        {
            DorribexFirmwareFile file = Load(Bench.WriteFile("HX_2_1_0.txt", Txt));

            // For a .txt file the revision comes from the file name: HX_2_1_0 gives 2.1.0.
            Assert.Equal("2.1.0", file.GetRevision());
            Assert.Equal(Txt, file.FirmwareFileContent);
            Assert.Equal(0x8400u, file.GetBinAddr());
            byte[] bin = file.GetBin();
            // The image is 0x1C000 bytes from address 0x8400. Each byte lands at its address minus
            // 0x8400, so the bytes at 0xFFFE land at offset 0x7BFE.
            Assert.Equal(0x1C000, bin.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0x7F, 0xFF }, bin.Take(8));
            Assert.Equal(new byte[] { 0x00, 0x84 }, bin.Skip(0xFFFE - 0x8400).Take(2));
            // GetEncodedBin is encodeBin applied to the image, and the encoding changes the bytes.
            Assert.Equal(DorribexFirmwareFile.encodeBin(bin), file.GetEncodedBin());
            Assert.NotEqual(bin, file.GetEncodedBin());
            Assert.Null(file.GetCyBin());
        }

        [Fact]
        public void LoadsAnHffFileWithItsCypressImage()
        {
            DorribexFirmwareFile file = Load(WriteHff(Txt, CyTxt));

            Assert.Equal("2.1.0", file.GetRevision());
            Assert.Equal(Txt, file.FirmwareFileContent);
            // With a Cypress text the image starts at address 64 and is 0x20000 - 64 bytes long.
            Assert.Equal(64u, file.GetCyBinAddr());
            byte[] cyBin = file.GetCyBin();
            Assert.Equal(0x20000 - 64, cyBin.Length);
            // The data bytes of the two colon records follow one another from the start of the
            // image.
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0x11, 0x22, 0x33, 0x44, 0x00 }, cyBin.Take(9));

            Assert.Null(Load(WriteHff(Txt)).GetCyBin());
            // With no Cypress text, or with record lines that lack their leading colon, no Cypress
            // image is built.
            Assert.Null(Load(WriteHff(Txt, CyTxt.Replace(":000011", "000011"))).GetCyBin());
        }

        [Fact]
        public void RefusesFilesThatFailTheirChecks()
        {
            // An md5 field that doesn't match the txt makes Init throw.
            Assert.Throws<InvalidOperationException>(() => Load(WriteHff(Txt, md5: Utility.MD5Hash("other"))));
            Assert.Throws<InvalidOperationException>(() => Load(Bench.WriteFile("HX_2_1_0.txt", "@8400\n01 02\nq\n")));
            Assert.Throws<InvalidOperationException>(() => Load(Path.Combine(Path.GetTempPath(), "missing", "HX_2_1_0.txt")));
            // The same content under a 1_0_6 name loads, but gives no image.
            Assert.Null(Load(Bench.WriteFile("HX_1_0_6.txt", Txt)).GetBin());
        }
    }
}
