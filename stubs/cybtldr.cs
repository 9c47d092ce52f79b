// Replacement for cybtldr, the wrapper of the Cypress bootloader host's .cyacd file parser, which no
// registry serves: only the members DorribexFirmwareFile calls, written from that caller.
// The first line is 12 hex digits: silicon id (4 bytes), silicon revision (1), checksum type (1).
// Each further line is ':' then hex: array id (1), row number (2, big-endian), data length
// (2, big-endian), the data, a checksum (1).
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SelbeRix
{
    public static class cybtldr
    {
        public const int CY_MAX_BUFFER_SIZE = 1024;

        public const int CYRET_SUCCESS = 0x00;
        public const int CYRET_ERR_FILE = 0x01;
        public const int CYRET_ERR_EOF = 0x02;
        public const int CYRET_ERR_LENGTH = 0x03;
        public const int CYRET_ERR_DATA = 0x04;

        const int HeaderLength = 12;
        const int RowHeaderBytes = 5;

        private static StreamReader _dataFile;

        public static int CyBtldr_OpenDataFile(string path)
        {
            try
            {
                _dataFile = new StreamReader(path, Encoding.ASCII);
                return CYRET_SUCCESS;
            }
            catch (IOException)
            {
                // Only IOException becomes CYRET_ERR_FILE, so a path that fails with another
                // exception throws here. Examples are UnauthorizedAccessException, or
                // ArgumentException for an empty path. The native parser instead returns
                // CYRET_ERR_FILE whenever it cannot open the file.
                return CYRET_ERR_FILE;
            }
        }

        /// <summary>
        /// Puts the next non-empty line's characters in buffer and its length in size.
        /// </summary>
        public static int CyBtldr_ReadLine(out uint size, byte[] buffer)
        {
            size = 0;
            if (_dataFile == null) return CYRET_ERR_FILE;

            string line;
            try
            {
                do
                {
                    line = _dataFile.ReadLine();
                    if (line == null) return CYRET_ERR_EOF;
                    line = line.Trim();
                }
                while (line.Length == 0);
            }
            catch (IOException)
            {
                return CYRET_ERR_FILE;
            }

            if (line.Length > buffer.Length) return CYRET_ERR_LENGTH;
            size = (uint)Encoding.ASCII.GetBytes(line, 0, line.Length, buffer, 0);
            return CYRET_SUCCESS;
        }

        public static int CyBtldr_ParseHeader(uint size, byte[] buffer, out uint siliconId, out byte siliconRev, out byte checksumType)
        {
            siliconId = 0;
            siliconRev = 0;
            checksumType = 0;

            byte[] header;
            if (size != HeaderLength || !TryParseHex(buffer, 0, size, out header)) return CYRET_ERR_LENGTH;

            siliconId = (uint)(header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]);
            siliconRev = header[4];
            checksumType = header[5];
            return CYRET_SUCCESS;
        }

        public static int CyBtldr_ParseRowData(uint size, byte[] buffer, out byte arrayId, out ushort rowNum, byte[] rowData, out ushort dataLength, out byte checksum)
        {
            arrayId = 0;
            rowNum = 0;
            dataLength = 0;
            checksum = 0;

            if (size < 1 || buffer[0] != ':') return CYRET_ERR_DATA;

            byte[] row;
            if (!TryParseHex(buffer, 1, size - 1, out row) || row.Length < RowHeaderBytes + 1) return CYRET_ERR_LENGTH;

            int length = row[3] << 8 | row[4];
            if (row.Length != RowHeaderBytes + length + 1) return CYRET_ERR_LENGTH;

            arrayId = row[0];
            rowNum = (ushort)(row[1] << 8 | row[2]);
            dataLength = (ushort)length;
            Array.Copy(row, RowHeaderBytes, rowData, 0, length);
            checksum = row[row.Length - 1];
            return CYRET_SUCCESS;
        }

        public static int CyBtldr_CloseDataFile()
        {
            if (_dataFile != null) _dataFile.Dispose();
            _dataFile = null;
            return CYRET_SUCCESS;
        }

        private static bool TryParseHex(byte[] buffer, int offset, uint count, out byte[] bytes)
        {
            bytes = new byte[count / 2];
            if (count % 2 != 0) return false;

            for (int i = 0; i < bytes.Length; i++)
            {
                string pair = Encoding.ASCII.GetString(buffer, offset + 2 * i, 2);
                if (!byte.TryParse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i])) return false;
            }
            return true;
        }
    }
}
