/*
 * Checks the CRC of a session read page by page. Pages must be fed in order from the session's
 * StartPage. The first 10 bytes of each page are left out, and each page's remaining bytes enter
 * the CRC only when the next page arrives. At EndPage, the kept previous page and the last page
 * are searched together for a 0x63 0xF2 trailer whose bytes 6 and 7 carry the expected CRC, low
 * byte first. The outcome is read through IsValid (1 or -1), CrcCode and CrcValue, and Reset
 * starts a new pass.
 */
using System;
using SelbeRix.CRC;
using System.Linq;

namespace SelbeRix
{
    public class DorribexSessionVerification
    {
        private UInt32 _currentPage;
        private CRC.CRC _crc;
        private SessionInformation _session;
        private Byte[] _previousPage;

        private int _crcValid;
        private int _crcCode;
        private int _crcValue;

        public DorribexSessionVerification(SessionInformation session)
        {
            _session = session;
            _crc = new CRC.CRC(0);
            _currentPage = session.StartPage;
            _crcValid = -1;
            _crcCode = -1;
            _crcValue = -1;
        }

        public void FeedPage(byte[] page)
        {
            bool crcFound = false;
            bool done = false;

            // The comparison uses the page number from before the increment, so the page fed while
            // the counter equals EndPage triggers the final check.
            if (_currentPage++ == _session.EndPage)
            {     
                // A session of one page has no previous page.
                Byte[] prev = new Byte[_previousPage == null ? 0 : _previousPage.Length - 10];
                Byte[] curr = new Byte[page.Length - 10];

                if (_previousPage != null)
                    Array.Copy(_previousPage, 10, prev, 0, _previousPage.Length - 10);
                Array.Copy(page, 10, curr, 0, page.Length - 10);

                var data = prev.Concat(curr).ToArray();
                
                int dataLength = data.Length;
                int i = data.Length;
                int j = 0;
                // Fewer than 8 bytes cannot hold a trailer.
                if (dataLength < 8)
                {
                    _crcValid = -1;
                    _crcCode = DorribexDeviceErrorCodeContants.HSAPIUSB_HSV_NO_CRC;
                    return;
                }
                
                while (!done)
                {
                    // A trailer matches either when exactly 8 bytes remain or when the byte 8
                    // places after the marker is zero. When i is 8 the first test decides, so
                    // data[j + 8] is read only with at least 9 bytes left. Example: with 20 bytes
                    // and the marker at 12, the match comes at i = 8, the CRC value is data[18] +
                    // data[19] * 256, and bytes 0 to 11 have entered the CRC.
                    if ((i == 8 && data[j] == 0x63 && data[j + 1] == 0xF2) || (data[j] == 0x63 && data[j + 1] == 0xF2 && data[j + 8] == 0))
                    {
                        _crcValue = data[j + 6] + data[j + 7] * 256;
                        done = true;
                        crcFound = true;
                    }
                    else
                    {
                        _crc.CrcInput(data[j]);
                        j++; i--;
                        // The search stops without a trailer once fewer than 8 bytes remain.
                        if (i < 8)
                        {
                            done = true;
                        }
                    }
                }
                
                if (crcFound)
                {
                    if (_crcValue == _crc.GetCrcValue())
                    {
                        _crcValid = 1;
                    }
                    else {
                        _crcCode = DorribexDeviceErrorCodeContants.HSAPIUSB_HSV_INV_CRC;
                        _crcValid = -1;
                    }
                }
                else
                {
	                _crcCode = DorribexDeviceErrorCodeContants.HSAPIUSB_HSV_NO_CRC;
	                _crcValid = -1;
                }     
            }
            else
            {
                // Holding one page back lets a trailer split across the last two pages be searched
                // in one array.
                if (_previousPage != null)
                {
                    Byte[] prev = new Byte[_previousPage.Length - 10];
                    Array.Copy(_previousPage, 10, prev, 0, _previousPage.Length - 10);
                    _crc.CrcInputDataArray(prev);
                }
                _previousPage = new Byte[page.Length];
                Array.Copy(page, 0, _previousPage, 0, page.Length);   
            }
        }

        public void Reset()
        {
            _currentPage = _session.StartPage;
            _previousPage = null;
            _crc = new CRC.CRC(0);
            _crcValid = -1;
            _crcValue = -1;
            _crcCode = -1;

        }

        public Int32 IsValid()
        {
            return _crcValid;
        }

        public int CrcCode()
        {
            return _crcCode;
        }

        public int CrcValue()
        {
            return _crcValue;
        }
    }
}
