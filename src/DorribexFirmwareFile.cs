/*
 * Loads a firmware package and turns it into binary images for flashing. Init first tries to read
 * the file as AES-decrypted JSON holding the firmware text, its MD5 and metadata. If that fails,
 * it reads the file as plain firmware text and takes the revision from the file name. Either way,
 * the text must then pass the marker and MD5 checks. GetBin parses the '@address' text blocks into
 * a filled device image and keeps only the part from 0x8400, while GetCyBin builds a second image
 * from the optional Cypress text through the cybtldr parser. Each image is built on first request
 * and cached in a field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SelbeRix
{
    public class DorribexFirmwareFile
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// The device image spans 0x4400 + 0x20000 = 0x24400 bytes. The exported part starts at
        /// 0x8400 and runs to the end, 0x24400 - 0x8400 = 0x1C000 bytes.
        /// </summary>
        private static int DEV_CODE_BADDR = 0x4400;
        private static int DEV_CODE_SIZE = 0x20000;
        private static int DEV_SIZE = DEV_CODE_BADDR + DEV_CODE_SIZE;
        
        private static int DEV_HXFW_BADDR = 0x8400;
        private static int DEV_HXFW_SIZE = DEV_SIZE - DEV_HXFW_BADDR;

        /// <summary>
        /// Fill word for unwritten memory, stored low byte first, so an empty image reads 7F FF 7F
        /// FF and so on.
        /// </summary>
        private static int EMPTY_VAL = 0xFF7F;
        
        /// <summary>
        /// The Cypress image is 0x20000 bytes filled with zero, and each flash array id moves the
        /// row address on by 0x10000.
        /// </summary>
        private static int CY_DEV_SIZE = 0x20000;
        private static int CY_EMPTY_VAL = 0x0000;
        private static int CY_ARRAY_SIZE = 0x10000;
 

        /// <summary>
        /// JSON keys of the decrypted package. The first six must be present; the two Cypress keys
        /// are optional.
        /// </summary>
        private const string kHffVersion = "version";
        private const string kHffRevision = "revision";
        private const string kHffDate = "date";
        private const string kHffMD5 = "md5";
        private const string kHffDescription = "description";
        private const string kHffTxt = "txt";
        private const string kHffCyMD5 = "cymd5";
        private const string kHffCyTxt = "cytxt";

        private string key;
        
        private string _md5;
        private string _version;
        private ulong? _date;
        private string _txt;
        private string _revision;
        private string _description;
        private string _cyMd5;
        private string _cyTxt;
        private byte[] _bin;
        private byte[] _cyBin;
        /// <summary>
        /// UInt32.MaxValue means the Cypress image has not been built yet; createCyBinary resets
        /// this to 0 before building.
        /// </summary>
        private UInt32 _cyBinAddr = UInt32.MaxValue;

        public String FirmwareFileContent
        {
            get { return _txt; }
        }

        public DorribexFirmwareFile()
        {
            // The decryption key is a NUL character followed by cle.CLE; DecryptFile turns each
            // character into one key byte.
            key = "\0" + cle.CLE;
        }

        public void Init(string filePath)
        {
            if (!File.Exists(filePath)) throw new InvalidOperationException("Firmware File doesn't exist");

            // Encrypted packages are tried first. A plain text file fails decryption or JSON
            // parsing there, which is logged, and then the text loader handles it.
            if (!TryLoadFromHff(filePath))
            {
                _logger.InfoFormat("{0} TryLoadFromHff == false", filePath);
                if (!TryLoadFromTxt(filePath))
                {
                    _logger.InfoFormat("{0} TryLoadFromTxt == false", filePath);
                    throw new InvalidOperationException("The Firmware file is not valid");
                }
            }

            // This runs after either loader: the text must hold the FFFE marker and its MD5 must
            // equal the stored one.
            if (!ValidateIntegrity()) throw new InvalidOperationException("The Firmware file failed on integrity check");
        }

        private string DecryptFile(String filePath)
        {
            byte[] IV = new byte[16];

            // One key byte per character; Convert.ToByte throws OverflowException for a character
            // above 255.
            byte[] KEY = key.Select(x => Convert.ToByte(x)).ToArray();

            RijndaelManaged AES = new RijndaelManaged();
            AES.BlockSize = 128;
            AES.KeySize = 256;
            AES.IV = IV;
            AES.Padding = PaddingMode.PKCS7;
            AES.Mode = CipherMode.CBC;
            AES.Key = KEY;
            byte[] bytes = File.ReadAllBytes(filePath);
            ICryptoTransform transform = AES.CreateDecryptor();
            // The whole file is decrypted in one call. A file whose length is not a multiple of
            // 16, or whose padding does not check out, throws CryptographicException, which
            // TryLoadFromHff turns into false.
            byte[] decryptedBytes = transform.TransformFinalBlock(bytes, 0, bytes.Length);
            String jsonTxt = new UTF8Encoding().GetString(decryptedBytes);
            return jsonTxt;
        }
        
        private bool TryLoadFromHff(string filePath)
        {
            try
            {
                var txt = DecryptFile(filePath);
                // Indexing a missing required key throws KeyNotFoundException, and the date must
                // parse as an unsigned 64-bit number. Any such failure lands in the catch and
                // returns false.
                var parsedJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(txt);
                _md5 = parsedJson[kHffMD5];
                _version = parsedJson[kHffVersion];
                _txt = parsedJson[kHffTxt];
                _date = UInt64.Parse(parsedJson[kHffDate]);
                _revision = parsedJson[kHffRevision];
                _description = parsedJson[kHffDescription];
                if(parsedJson.ContainsKey(kHffCyMD5))
                    _cyMd5 = parsedJson[kHffCyMD5];
                if(parsedJson.ContainsKey(kHffCyTxt))
                    _cyTxt = parsedJson[kHffCyTxt];
                return true;
            }
            catch(Exception e)
            {
                _logger.ErrorFormat("Error in loading firmware from HFF {0}, Error: {1}", filePath, e.ToString());
                return false;
            }
        }
        
        private bool TryLoadFromTxt(string filePath)
        {
            try
            {
                var txt = File.ReadAllText(filePath);
                if (!ValidateTxt(txt))
                {
                    _logger.ErrorFormat("firmware txt not valid. {0}. Content: {1}", filePath, txt);
                    return false;
                }
                _txt = txt;
                // The reference MD5 comes from the text itself, so on this path only the marker
                // check in ValidateIntegrity can fail.
                _md5 = CalculateMD5Hash(_txt);
                _logger.InfoFormat("MD5 on firmware file {0} = {1}", filePath, _md5);
                _version = "0";
                _date = null;

                string name = Path.GetFileName(filePath);
                // The name is split on both '_' and '.', and exactly five parts give a revision
                // from parts 1 to 3. For example, fw_1_0_7.txt gives 1.0.7. Any other count leaves
                // the revision null, which makes GetBin, GetEncodedBin and GetBinAddr report no
                // image.
                string[] parts = name.Split("_.".ToCharArray());

                if (parts.Length == 5)
                {
                    _revision = parts[1] + "." + parts[2] + "." + parts[3];
                }
                else
                {
                    _revision = null;
                }

                _description = "Dorribex Firmware File";
                return true;
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Error in loading firmware from txt {0}, Error: {1}", filePath, e.ToString());
                return false;
            }
        }

        private bool ValidateIntegrity()
        {
            return ValidateTxt(_txt) && ValidateMD5();
        }
        
        private bool ValidateTxt(string fileContent)
        {
            // The text is accepted only if it contains an address block at FFFE, written with or
            // without a leading zero.
            return fileContent.Contains("@0FFFE") || fileContent.Contains("@FFFE");
        }

        private bool ValidateMD5()
        {
            // The comparison ignores letter case. The Cypress hash is checked only when Cypress
            // text was loaded.
            var md5 = CalculateMD5Hash(_txt).ToUpper().Equals(_md5.ToUpper());
            var md5cy = true;
            if (!String.IsNullOrEmpty(_cyTxt))
                md5cy = CalculateMD5Hash(_cyTxt).ToUpper().Equals(_cyMd5.ToUpper());
            return (md5cy && md5);
        }

        private string CalculateMD5Hash(string input)
        {
            return Utility.MD5Hash(input);
        }

        public byte[] GetBin()
        {
            if (_bin != null)
                return _bin;

            if (_revision == null)
                return null;

            Version minVersion = new Version(1, 0, 6);
            // Version parsing throws on a revision that is not a dotted list of numbers.
            Version firmVersion = new Version(_revision);

            // CompareTo >= 0 means the revision is 1.0.6 or older: 1.0.6 returns null, while 1.0.7
            // goes on.
            if (minVersion.CompareTo(firmVersion) >= 0)
                return null;

            byte[] dev = new byte[DEV_SIZE];
            byte bValLo = (byte) (EMPTY_VAL & 0xFF);
            byte bValHi = (byte)((EMPTY_VAL >> 8) & 0xFF);

            // The image is pre-filled so that bytes not named in the text keep the empty pattern.
            for (int i = 0; i < dev.Length; i += 2)
            {
                dev[i] = bValLo;
                dev[i + 1] = bValHi;
            }

            // Each '@' starts a block whose first line is a hex address and whose following lines
            // hold hex bytes separated by spaces. Text before the first '@' forms its own segment,
            // which is empty when the text starts with '@'.
            var lstTxtLines = _txt.Split("@".ToArray());

            foreach (var txtLine in lstTxtLines)
            {
                if (String.IsNullOrEmpty(txtLine))
                {
                    continue;
                }

                // Splitting on each character of Environment.NewLine can leave empty entries
                // between line breaks; those entries and the 'q' line are skipped below.
                var txtArray = txtLine.Split(Environment.NewLine.ToCharArray());

                StringBuilder builder = new StringBuilder();
                for (int i = 1; i < txtArray.Length; i++)
                {
                    string bline = txtArray[i].Replace(" ", "");
                    if (String.IsNullOrEmpty(bline) || bline.Equals("q"))
                        continue;

                    builder.Append(bline);
                }

                // Example: a block '4400' followed by '31 40 00 44' writes bytes 31 40 00 44 at
                // dev[0x4400]. A block that runs past the end of dev makes Array.Copy throw.
                int address = Convert.ToInt32(txtArray[0], 16);
                var blocline = Utility.StringToByteArray(builder.ToString());
                Array.Copy(blocline, 0, dev, address, blocline.Length);
            }

            // Only the part from 0x8400 to the end of the image is returned and cached.
            _bin = dev.Skip(DEV_HXFW_BADDR).Take(DEV_HXFW_SIZE).ToArray();
            return _bin;
        }

        public byte[] GetEncodedBin()
        {
            if (_revision == null)
                return null;

            Version minVersion = new Version(1, 0, 6);
            Version firmVersion = new Version(_revision);

            if (minVersion.CompareTo(firmVersion) >= 0)
                return null;

            // GetBin applies the same revision gate, so this returns null in the same cases.
            return encodeBin(GetBin());
        }

        public static byte[] encodeBin(byte[] bin) 
        {
	        // The RC4 key is the ASCII bytes of cle.CLE_KR followed by one NUL byte.
	        byte[] keyb = System.Text.Encoding.ASCII.GetBytes(cle.CLE_KR+"\x00");
            return RC4.Encrypt(keyb, bin);
        }

        public UInt32 GetBinAddr()
        {
            if (_revision == null)
                return UInt32.MaxValue;

            Version minVersion = new Version(1, 0, 6);
            Version firmVersion = new Version(_revision);

            if (minVersion.CompareTo(firmVersion) >= 0)
                return UInt32.MaxValue;

            // This uses the same gate as GetBin; UInt32.MaxValue signals that there is no image to
            // place.
            return (UInt32)DEV_HXFW_BADDR;
        }

        public string GetRevision()
        {
            return _revision;
        }

        public byte[] GetCyBin()
        {
            if (_cyBin == null)
            {
                // The image is rebuilt on every call while it is null, including after a failed
                // build.
                createCyBinary();
            }
            return _cyBin;
        }

        public UInt32 GetCyBinAddr()
        {
            // After any build attempt the address is no longer MaxValue, so a failed build is not
            // retried here and 0 is returned.
            if (_cyBinAddr == UInt32.MaxValue)
            {
                createCyBinary();
            }
            return _cyBinAddr;
        }

        private void createCyBinary()
        {
            _cyBin = null;
            _cyBinAddr = 0;
            
            var buffer = new byte[cybtldr.CY_MAX_BUFFER_SIZE];
            var txtArray = new byte[cybtldr.CY_MAX_BUFFER_SIZE];
            UInt32 lineType;
            byte[] dev = null;
            UInt32 binAddr = UInt32.MaxValue;
            int result;
            
            // The bootloader wrapper expects a file path as argument, not the content,
            // so the content is put in a temporary file that is used as the argument.
            var tempFilePath = Path.GetTempFileName();
            // The temporary file is deleted after parsing, whether or not opening it succeeded.
            File.WriteAllText(tempFilePath, _cyTxt);

            if (cybtldr.CyBtldr_OpenDataFile(tempFilePath) == cybtldr.CYRET_SUCCESS)
            {
                // The first line is the file header; its parsed values are not used to place rows.
                if (cybtldr.CyBtldr_ReadLine(out lineType, buffer) == cybtldr.CYRET_SUCCESS) 
                {
                    uint dataLen;
                    byte flashArrayId;
                    byte checksum;
                    cybtldr.CyBtldr_ParseHeader(lineType, buffer, out dataLen, out flashArrayId, out checksum);

	                // dev is created only after the header is read, so a file that cannot be
	                // opened or has no header leaves dev null and no image is stored.
	                dev = Enumerable.Repeat((byte) CY_EMPTY_VAL, CY_DEV_SIZE).ToArray();
	            
                    while ((result = cybtldr.CyBtldr_ReadLine(out lineType, buffer)) == cybtldr.CYRET_SUCCESS) 
                    {
	                    byte arrayId;
                        ushort rowNum;
                        ushort dataLenRow;

                        if(cybtldr.CyBtldr_ParseRowData(lineType, buffer, out arrayId, out rowNum, txtArray, out dataLenRow, out checksum) == cybtldr.CYRET_SUCCESS)
                        {
		                    // The first parsed row fixes the start address of the returned image;
		                    // for example, row 4 of 128 bytes gives 512.
		                    if(binAddr == UInt32.MaxValue)
			                    binAddr = (uint)(rowNum * dataLenRow);
                            
		                    // Example: array 1, row 4, with 128 bytes per row, gives 0x10000 + 512
		                    // = 0x10200.
		                    int address = arrayId * CY_ARRAY_SIZE + rowNum * dataLenRow;
                            Array.Copy(txtArray, 0, dev, address, dataLenRow);
                        }
                        else
                        {
                            _logger.ErrorFormat("Error parsing Cypress file row");
                            // A row that fails to parse discards the whole image.
                            dev = null;
		                    break;
                        }
                    }
                    // The loop ends on the first read that does not succeed. Only CYRET_ERR_FILE
                    // discards the image; any other result keeps the rows read so far.
                    if(result == cybtldr.CYRET_ERR_FILE)
                    {   // Failed to read the file
                        _logger.ErrorFormat("Error reading Cypress file");
                        dev = null;
                    }
                }
                cybtldr.CyBtldr_CloseDataFile();
            }
            File.Delete(tempFilePath);
            if (dev != null)
            {
                _cyBinAddr = binAddr;
                // The returned image starts at the first row's address and runs to the end of the
                // 0x20000 buffer.
                _cyBin = dev.Skip((int)binAddr).Take(CY_DEV_SIZE - (int)binAddr).ToArray();
            }
        }
    }
}
