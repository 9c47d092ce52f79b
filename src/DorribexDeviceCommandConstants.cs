/*
 * Single-character codes of the device's text command protocol: read and write prefixes, the
 * carriage-return terminator, an error marker, command letters, and the digit or symbol codes for
 * partition modes. They are static readonly fields rather than constants, so their values are read
 * at run time.
 */
using System;

namespace SelbeRix
{
    internal static class DorribexDeviceCommandConstants
    {
        internal static readonly char WriteCommand = '!';
        internal static readonly char ReadCommand = '?';
        /// <summary>
        /// SelbeRixDevice.SendCommand stops reading a reply once the last byte of a received chunk
        /// equals this carriage return.
        /// </summary>
        internal static readonly char EndOfCommand = '\r';
        internal static readonly char Error = 'E';

        internal static readonly char GeneralInformation = 'I';
        internal static readonly char BatteryLevel = 'L';
        internal static readonly char Clock = 'H';
        internal static readonly char Identify = '~';

        internal static readonly char Page = 'G';
        internal static readonly char Range = 'Y';
        internal static readonly char Erase = 'J';
        internal static readonly char Reset = 'R';

        internal static readonly char User = 'U';
        internal static readonly char Bsl = 'F';
        internal static readonly char Restart = '<';

        // Mode
        internal static readonly char Part_Active = '0';
        internal static readonly char Part_Seek = '1';
        internal static readonly char Part_Rw = '2';
        internal static readonly char Part_Erase = '3';
        internal static readonly char Part_Flag = '5';
        internal static readonly char Part_CurFw = '8';
        internal static readonly char RcInfo = '&';
        internal static readonly char Part_HxBSL = '9';
    }
}
