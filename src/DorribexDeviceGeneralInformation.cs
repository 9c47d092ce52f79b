/*
 * Text holder for device identity and revisions, filled by GetGeneralInformation.
 */
namespace SelbeRix
{
    public class DorribexDeviceGeneralInformation
    {
        public string SerialNumber { get; set; }

        public string Model { get; set; }

        public string HardwareRevision { get; set; }

        public string FirmwareRevision { get; set; }

        public string FirmwareRcRevision { get; set; }

        /// <summary>
        /// Three reply bytes joined by dots, or "XX" when that read fails.
        /// </summary>
        public string HxBslRevision { get; set; }
    }
}
