namespace SelbeRix
{
    /// <summary>
    /// Maps device error codes to readable text. The values must match the codes the device
    /// firmware returns.
    /// </summary>
    internal static class DorribexDeviceErrorCodeContants
    {
        internal static readonly int PROTOCOL_BAD_COMMAND = 0x0100;
        internal static readonly int PROTOCOL_BAD_NUM_OF_PAR = 0x0101;
        internal static readonly int PROTOCOL_BAD_PIN = 0x0102;
        internal static readonly int PROTOCOL_BAD_PIN_LEN = 0x0103; //1-8
        internal static readonly int PROTOCOL_BT_DEV_NOT_EXIST = 0x0104;// - can't unbound a non-existing BT link
        internal static readonly int PROTOCOL_BAD_RTC_TIME = 0x0105;// - timestamp provided should be increasing
        internal static readonly int PROTOCOL_COULD_NOT_SET = 0x0106;// - can't change configuration if you are not in session.
        internal static readonly int PROTOCOL_BAD_PAR_LEN = 0x0107; //- bad length of input parameter
        internal static readonly int PROTOCOL_SENSOR_UNAVAILABLE = 0x0108; //- a sensor parameter is not available
        internal static readonly int PROTOCOL_FEATURE_UNAVAILABLE = 0x0109;// - issued a read/write command to a null function, e.g. bt while BT version (13.E) should give an error
        /// <summary>
        /// This is 0x110, not 0x0110, but both have the same value.
        /// </summary>
        internal static readonly int PROTOCOL_CANT_START = 0x110;// - can't start since it's already in recording
        internal static readonly int PROTOCOL_CANT_STOP = 0x0111; //- can't stop since there is no session opened
        internal static readonly int PROTOCOL_CANT_PAUSED = 0x0112;// - you are trying to pause an already paused session
        internal static readonly int PROTOCOL_CANT_RESTART = 0x0113;// - trying to restart, but nothing is paused..
        internal static readonly int PROTOCOL_CANT_FIND = 0x0120; //- can't find the parameters for the given timestamps (range command)
        internal static readonly int PROTOCOL_CANT_DELETE = 0x0121; //- sd card doesn't erased
        internal static readonly int PROTOCOL_CANT_GET = 0x0122;// - received no pages when issuing a range command
        internal static readonly int PROTOCOL_INV_PAGE_PART = 0x0123;// - the page part requested doesn't exists. Page between 0-3, part must be 0 or 1
        internal static readonly int PROTOCOL_BAD_DECODING = 0x0130; //- the command hasn't been found (flag is off or command is wrong) . just checking decoding and firmware timing
        internal static readonly int PROTOCOL_BAD_EXEC = 0x0131;// - issued bluetooth command through USB for example (or the opposite)
        internal static readonly int PROTOCOL_SD_CARD_ERROR = 0x0140;// - the RTC error is also returned, SD card failed to initialize

        //Host Side
        internal static readonly int HSAPIUSB_HSV_NO_CRC = -4608; // HSV returned no CRC for a single page
        internal static readonly int HSAPIUSB_HSV_INV_CRC = -4609; // Return CRC is different than the CRC calculated on the returned page

        /// <summary>
        /// Expects the high byte at index 0 and the low byte at index 1. ProcessCommandOutput
        /// reverses the wire order to fit this. An unlisted code gives a generic text instead of
        /// throwing.
        /// </summary>
        internal static string GetErrorCodeDescription(byte[] errorCodeBytes)
        {
            int errorCode = errorCodeBytes[1];
            errorCode += (errorCodeBytes[0] << 8) & 0xFF00;

            if (errorCode == PROTOCOL_BAD_COMMAND)
                return "Unrecognized command";
            if (errorCode == PROTOCOL_BAD_NUM_OF_PAR)
                return "Bad number of parameter set on command";
            if (errorCode == PROTOCOL_BAD_PIN)
                return "Bad user pin";
            if (errorCode == PROTOCOL_BAD_PIN_LEN)
                return "BAD pin length";
            if (errorCode == PROTOCOL_BT_DEV_NOT_EXIST)
                return "The BT device for unbound does not exists";
            if (errorCode == PROTOCOL_BAD_RTC_TIME)
                return "Bad RTC time value";
            if (errorCode == PROTOCOL_COULD_NOT_SET)
                return "Could not set the configuration";
            if (errorCode == PROTOCOL_BAD_PAR_LEN)
                return "Bad length for parameter";
            if (errorCode == PROTOCOL_SENSOR_UNAVAILABLE)
                return "The configuration won't be taken since this is unavailable";
            if (errorCode == PROTOCOL_FEATURE_UNAVAILABLE)
                return "The requested feature is not available for this device model";
            if (errorCode == PROTOCOL_CANT_START)
                return "Already recording, should stop a session before starting another one";
            if (errorCode == PROTOCOL_CANT_STOP)
                return "Already stop, could not stop a recording";
            if (errorCode == PROTOCOL_CANT_PAUSED)
                return "Already paused or not recording. Invalid call";
            if (errorCode == PROTOCOL_CANT_RESTART)
                return "Not paused, nothing to restart";
            if (errorCode == PROTOCOL_CANT_FIND)
                return "Can't find the parameters for the giving timestamps";
            if (errorCode == PROTOCOL_CANT_DELETE)
                return "The device sd card could not be erased";
            if (errorCode == PROTOCOL_CANT_GET)
                return "The page could not be retrieved";
            if (errorCode == PROTOCOL_INV_PAGE_PART)
                return "The page part asked does not exist";
            if (errorCode == PROTOCOL_BAD_DECODING)
                return "The command passed the decoding but cannot be executed";
            if (errorCode == PROTOCOL_BAD_EXEC)
                return "The command passed the decoding but was not executed by the good methods (i.e. exec uart instead of connectBlue)";
            if (errorCode == PROTOCOL_SD_CARD_ERROR)
                return "The sd card did not initialized and all call are unavailable. Critical error ";

            return "Unknown error code";
        }
    }
}
