/*
 * Declares the device contract the firmware updater works through: open, close, raw command
 * exchange, the CDC flag and location. Also declares enums for connection state and kinds of
 * session corruption.
 */
namespace SelbeRix
{
    public enum DorribexDeviceConnectionType
    {
        Connected = 0,
        Disconnected
    }

    public interface ISelbeRixDevice
    {
        bool IsOpen { get; }

        string Serial { get; }

        void Open();

        void Close();

        byte[] SendCommand(byte[] command);
        byte[] SendCommand(byte[] command, int expectedReadByteCount);
        bool IsCDC { get; }
        string DeviceLocation { get; }
    }

    public enum SessionCorruptionType
    {
        None,
        StartDate,
        EndDate,
        SessionIdTimestamp,
        SessionId
    }
}
