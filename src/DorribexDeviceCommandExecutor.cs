using System;
using System.Text;
using SelbeRix.Exceptions;
using SelbeRix.Model;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SelbeRix
{
    /// <summary>
    /// Wraps an ISelbeRixDevice with the framing, reply checking and retry rules of the device
    /// protocol. Every public command goes through BuildCommand and one of the SendCommand
    /// overloads.
    /// </summary>
    public class DorribexDeviceCommandExecutor
    {
        private ISelbeRixDevice _usbDevice;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DorribexDeviceCommandExecutor(ISelbeRixDevice usbDevice)
        {
            _usbDevice = usbDevice;
        }

        /// <summary>
        /// Sends a command that expects a reply of a known length. Any non-USB failure, including
        /// an error reply or a reply that fails the checks, is tried again up to 5 times in all.
        /// The last exception is rethrown, so a null output is never returned.
        /// </summary>
        private byte[] SendCommand(byte[] command, int expectedBytesCount)
        {
            var retryCount = 0;
            var maxRetry = 5;
            byte[] output = null;
            var processCommandOutputOk = false;

            do
            {
                try
                {
                    // The whole exchange is repeated on a retry, so a write command may reach the
                    // device more than once.
                    var usbOutputData = _usbDevice.SendCommand(command, expectedBytesCount);
                    output = ProcessCommandOutput(command, usbOutputData);
                    processCommandOutputOk = true;
                }
                catch (UsbException ex)
                {
                    //UsbException are not retryable as they imply an apisoft or driver failure
                    //We propagate back the exception to the caller so it cans show a proper message
                    _logger.ErrorFormat("Error in sendCommand. Exception: {0}", ex);
                    // A UsbException ends the loop on its first occurrence. Later attempts are not
                    // made.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Failed to send command [{0}], hexCommand [{2}]. Exception : {1}", Encoding.UTF8.GetString(command), ex, Utility.GetHexStringFromBytes(command));
                    processCommandOutputOk = false;
                    retryCount++;

                    // This check runs before the loop condition, so after the fifth failure the
                    // exception escapes instead of the loop ending quietly with a null output.
                    if (retryCount == maxRetry)
                    {
                        _logger.DebugFormat("Maximum retry reached for command [{0}], hexCommand [{1}]. Wil abort", Encoding.UTF8.GetString(command), Utility.GetHexStringFromBytes(command));
                        throw; //we rethrow the final exception so the caller knows that something went wrong
                    }

                    _logger.DebugFormat("Will retry to send command [{0}], hexCommand [{1}]", Encoding.UTF8.GetString(command), Utility.GetHexStringFromBytes(command));
                }
            }
            while (retryCount < maxRetry && !processCommandOutputOk);

            return output;
        }

        /// <summary>
        /// Same retry rules as the overload above, but the device layer decides how many reply
        /// bytes to read.
        /// </summary>
        private byte[] SendCommand(byte[] command)
        {
            var retryCount = 0;
            var maxRetry = 5;
            byte[] output = null;
            var processCommandOutputOk = false;

            do
            {
                try
                {
                    var usbOutputData = _usbDevice.SendCommand(command);
                    output = ProcessCommandOutput(command, usbOutputData);
                    processCommandOutputOk = true;
                }
                catch (UsbException ex)
                {
                    //UsbException are not retryable as they imply an apisoft or driver failure
                    //We propagate back the exception to the caller so it cans show a proper message
                    _logger.ErrorFormat("Error in sendCommand. Exception: {0}", ex);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Failed to send command [{0}], hexCommand [{2}]. Exception : {1}", Encoding.UTF8.GetString(command), ex, Utility.GetHexStringFromBytes(command));
                    processCommandOutputOk = false;
                    retryCount++;

                    if (retryCount == maxRetry)
                    {
                        _logger.DebugFormat("Maximum retry reached for command [{0}], hexCommand [{1}]. Wil abort", Encoding.UTF8.GetString(command), Utility.GetHexStringFromBytes(command));
                        throw; //we rethrow the final exception so the caller knows that something went wrong
                    }

                    _logger.DebugFormat("Will retry to send command [{0}], hexCommand [{1}]", Encoding.UTF8.GetString(command), Utility.GetHexStringFromBytes(command));
                }
            }
            while (retryCount < maxRetry && !processCommandOutputOk);

            return output;
        }

        /// <summary>
        /// Checks a raw reply and strips its framing. A reply must start with the read or write
        /// marker. Its second byte is either the error marker or an echo of the command's second
        /// byte. Any other shape throws InvalidOperationException, which the callers count as a
        /// retryable failure.
        /// </summary>
        private static byte[] ProcessCommandOutput(byte[] command, byte[] output)
        {
            if (command[1] == DorribexDeviceCommandConstants.Page)
            {
                _logger.DebugFormat("Command [{0}], hexCommand [{1}], output : [{2}], hexOutput: [{3}]",
                                    Encoding.UTF8.GetString(command), Utility.GetHexStringFromBytes(command), Encoding.UTF8.GetString(output),
                                    Utility.GetHexStringFromBytes(output));
            }
            else
            {
                _logger.DebugFormat("Command [{0}], hexCommand [{1}], output : [{2}], hexOutput: [{3}]",
                                    Encoding.UTF8.GetString(command), Utility.GetHexStringFromBytes(command), Encoding.UTF8.GetString(output),
                                    Utility.GetHexStringFromBytes(output));
            }

            // A reply shorter than two bytes fails here with an index exception, and that is
            // retried too.
            if (output[0] == DorribexDeviceCommandConstants.ReadCommand ||
                output[0] == DorribexDeviceCommandConstants.WriteCommand)
            {
                //The second byte of the output is the one saying that and error happen
                if (output[1] == DorribexDeviceCommandConstants.Error)
                {
                    _logger.ErrorFormat("Command [{0}], hexCommand [{2}], returned an Error [{1}]", Encoding.UTF8.GetString(command), Encoding.UTF8.GetString(output), Utility.GetHexStringFromBytes(command));

                    // The error code comes high byte first on the wire, at output[3] then
                    // output[2]. GetErrorCodeDescription reads index 1 as the low byte. For
                    // example, a reply of ?,err,0x40,0x01 gives the bytes {0x01,0x40}, which is
                    // 0x0140.
                    var errorCodeBytes = new byte[] { output[3], output[2] };
                    var errorCodeDescription = DorribexDeviceErrorCodeContants.GetErrorCodeDescription(errorCodeBytes);
                    var hexErrorCode = Utility.GetHexStringFromBytes(errorCodeBytes);

                    // The device's error is raised as InvalidOperationException, so SendCommand
                    // sends the same command again up to 5 times.
                    throw new InvalidOperationException(string.Format("Error returned from the device: {0} ({1})", errorCodeDescription, hexErrorCode));
                }
                else if (command[1] == output[1]) //return char is correct command particle!
                {
                    // Drops the two leading marker bytes and the final byte. For example, a
                    // 515-byte page reply leaves a 512-byte payload.
                    var outputWithoutCommand = new byte[output.Length - 3];
                    Array.Copy(output, 2, outputWithoutCommand, 0, outputWithoutCommand.Length);

                    return outputWithoutCommand;
                }

                //command executed but not the return from the output?!
                _logger.ErrorFormat("The output 2nd byte is not the same as the command 2nd byte");

                string hexStringCommand = Utility.GetHexStringFromBytes(command);
                var strCommand = Encoding.UTF8.GetString(command);
                throw new InvalidOperationException(string.Format("Not the expected output for command {0}. hexCmd: {1}", strCommand, hexStringCommand));
            }

            string hexString = Utility.GetHexStringFromBytes(command);
            throw new InvalidOperationException(string.Format("The output of command {0}, hexCommand {1} doesn't start with ! or ?", Encoding.UTF8.GetString(command), hexString));
        }

        /// <summary>
        /// Frame layout is direction, command, parameters, end marker. With no parameters it is 3
        /// bytes. With 4 parameter bytes it is 7 bytes, and the parameters go at index 2.
        /// </summary>
        private static byte[] BuildCommand(char commandDirection, char command, byte[] commandParameters)
        {
            if (commandParameters == null)
            {
                return new[] { Convert.ToByte(commandDirection), Convert.ToByte(command), Convert.ToByte(DorribexDeviceCommandConstants.EndOfCommand) };
            }

            int commandLength = commandParameters.Count() + 3;
            var buildCommand = new byte[commandLength];
            buildCommand[0] = Convert.ToByte(commandDirection);
            buildCommand[1] = Convert.ToByte(command);
            buildCommand[commandLength - 1] = Convert.ToByte(DorribexDeviceCommandConstants.EndOfCommand);
            Buffer.BlockCopy(commandParameters, 0, buildCommand, 2, commandParameters.Length);

            return buildCommand;
        }

        #region Public commands

        /// <summary>
        /// Reads the general information of the device
        /// </summary>
        /// <returns></returns>
        public DorribexDeviceGeneralInformation GetGeneralInformation()
        {
            _logger.DebugFormat("GetGeneralInformation called for device {0}", _usbDevice.Serial);

            DorribexDeviceGeneralInformation information = null;
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.GeneralInformation, null);
            var byteOutput = SendCommand(byteCommand);

            // Encoding.Default depends on the machine's code page. The reply must hold at least
            // four comma-separated fields, or the indexing below throws.
            var strOutput = Encoding.Default.GetString(byteOutput, 0, byteOutput.Length);
            var arOutput = strOutput.Split(",".ToCharArray());

            information = new DorribexDeviceGeneralInformation();
            information.Model = arOutput[0];
            information.SerialNumber = arOutput[1];
            information.HardwareRevision = arOutput[2];
            information.FirmwareRevision = arOutput[3];

            //Retrieve the firmware RC revision.
            try
            {
                byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.RcInfo, null);
                byteOutput = SendCommand(byteCommand);
                information.FirmwareRcRevision = Encoding.UTF8.GetString(byteOutput);
            }
            catch
            {
                information.FirmwareRcRevision = "XX";
            }

            //Retrieve the hxbsl revision from the partition currently active
            try
            {
                byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Part_HxBSL, null);
                // 131 is the number of reply bytes asked for. The revision is built from the first
                // three payload bytes as decimal numbers joined by dots.
                byteOutput = SendCommand(byteCommand, 131);
                information.HxBslRevision = byteOutput[0] + "." + byteOutput[1] + "." + byteOutput[2];
            }
            catch
            {
                information.HxBslRevision = "XX";
            }

            return information;
        }

        /// <summary>
        /// Return value between 0 and 100.
        /// </summary>
        /// <returns></returns>
        public uint GetBatteryLevel()
        {
            _logger.DebugFormat("GetBatteryLevel called for device {0}", _usbDevice.Serial);
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.BatteryLevel, null);
            var byteOutput = SendCommand(byteCommand);

            //Remove the highest bit to get the proper value.
            var batteryLevel = (uint)(byteOutput[0] & 0x7F);
            return batteryLevel;
        }

        /// <summary>
        /// Read the clock (Unix timestamp)
        /// </summary>
        /// <returns></returns>
        public ulong GetClock()
        {
            _logger.DebugFormat("GetClock called for device {0}", _usbDevice.Serial);
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Clock, null);
            var byteOutput = SendCommand(byteCommand);

            var timestamp = Utility.GetJalmerixTimeFromRawData(byteOutput);
            return timestamp;
        }

        /// <summary>
        /// Set the clock.  Note: make sure to pass it a known good time because it will modify all of the stored timestamps from this point on
        /// </summary>
        public void SetClock(ulong dorribexTime)
        {
            _logger.DebugFormat("SetClock called for device {0}", _usbDevice.Serial);
            // Only the low 48 bits of the time are sent, least significant byte first. Higher bits
            // are dropped.
            var commandParameters = new byte[6];
            commandParameters[0] = (byte)(dorribexTime & 0xFF);
            commandParameters[1] = (byte)((dorribexTime >> 8) & 0xFF);
            commandParameters[2] = (byte)((dorribexTime >> 16) & 0xFF);
            commandParameters[3] = (byte)((dorribexTime >> 24) & 0xFF);
            commandParameters[4] = (byte)((dorribexTime >> 32) & 0xFF);
            commandParameters[5] = (byte)((dorribexTime >> 40) & 0xFF);

            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Clock, commandParameters);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Identify command
        /// </summary>
        public void Identify()
        {
            _logger.DebugFormat("Identify called for device {0}", _usbDevice.Serial);
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Identify, null);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Retrieve data from a specific page on the device
        /// </summary>
        /// <param name="page">page number</param>
        /// <returns></returns>
        public byte[] GetPage(uint page)
        {
            _logger.DebugFormat("GetPage [{1}] called for device {0}", _usbDevice.Serial, page);
            var retryCount = 0;
            var maxRetry = 5;
            byte[] byteOutput = null;
            bool getPageOk = false;

            do
            {
                try
                {
                    var timeBeforeGetPage = DateTime.Now;

                    // The page number goes least significant byte first. For example, page
                    // 0x00010203 is sent as 03 02 01 00.
                    var commandParameters = new byte[4];
                    commandParameters[0] = (byte)(page & 0xFF);
                    commandParameters[1] = (byte)((page >> 8) & 0xFF);
                    commandParameters[2] = (byte)((page >> 16) & 0xFF);
                    commandParameters[3] = (byte)((page >> 24) & 0xFF);

                    var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Page, commandParameters);
                    // 515 bytes are asked for. After ProcessCommandOutput strips 3 bytes, a
                    // complete page has exactly 512 bytes.
                    byteOutput = SendCommand(byteCommand, 515);

                    if (byteOutput.Length != 512)
                        throw new InvalidOperationException(string.Format("({0})-GetPage {1} not returning 512 bytes. Size of returned result : {2}",
                            _usbDevice.Serial, page, byteOutput.Length));

                    _logger.DebugFormat("Get Page : {0} took {1} ms", page, (DateTime.Now - timeBeforeGetPage).TotalMilliseconds);
                    getPageOk = true;
                }
                catch (UsbException ex)
                {
                    //UsbException are not retryable as they imply an apisoft or driver failure
                    //We propagate back the exception to the caller so it cans show a proper message
                    _logger.ErrorFormat("Error in sendCommand. Exception: {0}", ex);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Failed to send command get page [{0}]. Exception : {1}", page, ex);
                    getPageOk = false;
                    retryCount++;

                    if (retryCount == maxRetry)
                    {
                        _logger.DebugFormat("Maximum retry reached for command get page [{0}]. Wil abort", page);
                        throw; //we rethrow the final exception so the caller knows that something went wrong
                    }

                    _logger.DebugFormat("Will retry to send command get page [{0}]", page);
                }
            }
            while (retryCount < maxRetry && !getPageOk);

            return byteOutput;
        }

        /// <summary>
        /// Returns all sessions from the device
        /// Could be costly if the device is full and has potentially many corrupted sessions as the SD can
        /// only return a entire 512 bytes page.
        /// </summary>
        /// <returns></returns>
        public List<SessionInformation> GetSessions()
        {
            /* In order to do: 
             * We send a range command over all timestamps. This returns the first page address and the number of pages stored.
             * Then, we request the last page of data, which tells on which page its session starts,
             * and we walk backwards session by session until the first page is reached.
             */
            _logger.DebugFormat("GetSessions called for device {0}", _usbDevice.Serial);
            var sessions = new List<SessionInformation>();

            // The range starts at 1 and not 0, following the note below that the range command
            // fails for 0.
            var minTimestamp = 1ul; //since 1970
            var maxTimestamp = Utility.GetDorribexTimeFromUtcDateTime(new DateTime(2100, 1, 1));

            //Get range command seems to fail when minTimestamp is 0, but that's what we need to get the lastest session as well.
            var commandParameters = new byte[12];
            commandParameters[0] = (byte)(minTimestamp & 0xFF);
            commandParameters[1] = (byte)((minTimestamp >> 8) & 0xFF);
            commandParameters[2] = (byte)((minTimestamp >> 16) & 0xFF);
            commandParameters[3] = (byte)((minTimestamp >> 24) & 0xFF);
            commandParameters[4] = (byte)((minTimestamp >> 32) & 0xFF);
            commandParameters[5] = (byte)((minTimestamp >> 40) & 0xFF);

            commandParameters[6] = (byte)(maxTimestamp & 0xFF);
            commandParameters[7] = (byte)((maxTimestamp >> 8) & 0xFF);
            commandParameters[8] = (byte)((maxTimestamp >> 16) & 0xFF);
            commandParameters[9] = (byte)((maxTimestamp >> 24) & 0xFF);
            commandParameters[10] = (byte)((maxTimestamp >> 32) & 0xFF);
            commandParameters[11] = (byte)((maxTimestamp >> 40) & 0xFF);

            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Range, commandParameters);
            var byteOutput = SendCommand(byteCommand);

            // The range reply is two little-endian 32-bit values. Bytes 0 to 3 are the first page
            // address and bytes 4 to 7 are the page count.
            uint firstPageAddress = byteOutput[0];
            firstPageAddress += ((uint)byteOutput[1] << 8) & 0x0000FF00;
            firstPageAddress += ((uint)byteOutput[2] << 16) & 0x00FF0000;
            firstPageAddress += ((uint)byteOutput[3] << 24) & 0xFF000000;

            uint numberPagesCapped = byteOutput[4];
            numberPagesCapped += ((uint)byteOutput[5] << 8) & 0x0000FF00;
            numberPagesCapped += ((uint)byteOutput[6] << 16) & 0x00FF0000;
            numberPagesCapped += ((uint)byteOutput[7] << 24) & 0xFF000000;

            if (numberPagesCapped == 0) //no actual sessions
                return sessions;

            // The last page is first plus count minus 1. For example, first 100 with a count of 50
            // gives 149.
            var lastPageAddress = firstPageAddress + numberPagesCapped - 1;

            //This part search backwards starting from lastpage to find out the pages where sessions start and stop. (sessions can be corrupted, or empty)

            var currentPage = lastPageAddress;

            // Each pass handles one session, from its last page back to its first page. It then
            // moves to the page just before that session.
            do
            {
                var pageBytes = GetPage(currentPage);

                uint firstPageOfSession = 0;
                // Bytes 6 to 9 of a page hold the session's first page, least significant byte
                // first. The loop builds the value from the top byte at index 9 down.
                for (var j = 9; j >= 6; j--)
                {
                    firstPageOfSession = (firstPageOfSession << 8) + pageBytes[j];
                }

                var firstSessionPageData = GetPage(firstPageOfSession);
                var session = new SessionInformation();
                session.StartPage = firstPageOfSession;
                session.EndPage = currentPage;
                session.StartTimestamp = Utility.GetJalmerixTimeFromRawData(firstSessionPageData);
                session.EndTimestamp = Utility.GetJalmerixTimeFromRawData(pageBytes);

                //get the session id
                var bIdVector = new byte[64];
                // The session id is the 64 bytes that start at offset 16 of the session's first
                // page.
                Array.Copy(firstSessionPageData, 16, bIdVector, 0, bIdVector.Length);
                session.SessionId = new SessionId(bIdVector);

                // Timestamps earlier than 2012-01-01 or more than seven days past the local now
                // are marked as corrupt. Only the first failing check sets the type.
                var minAcceptableTime = new DateTime(2012, 1, 1);
                var maxAcceptableTime = DateTime.Now.AddDays(7); //maybe we want 1 week
                var minAcceptableTimestamp = Utility.GetDorribexTimeFromUtcDateTime(minAcceptableTime.ToUniversalTime());
                var maxAcceptableTimestamp = Utility.GetDorribexTimeFromUtcDateTime(maxAcceptableTime.ToUniversalTime());

                //Our purpose is to show corrupted session and warn the user so they can tackle the corruption before it becomes a problem
                if (session.StartTimestamp < minAcceptableTimestamp || session.StartTimestamp > maxAcceptableTimestamp)
                    session.CorruptionType = SessionCorruptionType.StartDate;
                else if (session.EndTimestamp < minAcceptableTimestamp || session.EndTimestamp > maxAcceptableTimestamp)
                    session.CorruptionType = SessionCorruptionType.EndDate;
                else if (session.SessionId.Timestamp < minAcceptableTimestamp || session.SessionId.Timestamp > maxAcceptableTimestamp)
                    session.CorruptionType = SessionCorruptionType.SessionIdTimestamp;
                else if (!(firstSessionPageData[10] == 'c' && firstSessionPageData[11] == 0xd0))
                    session.CorruptionType = SessionCorruptionType.SessionId;
                else
                    session.CorruptionType = SessionCorruptionType.None;

                // A session is recorded even when it is flagged as corrupt, so the caller can show
                // the corruption.
                sessions.Add(session);

                try
                {
                    // A corrupt pointer may give a first page above currentPage. The walk then goes
                    // on from the page just below currentPage, so it always moves backward.
                    currentPage = checked(Math.Min(firstPageOfSession, currentPage) - 1);
                }
                catch (OverflowException)
                {
                    //When firstPageOfSession is 0, then 0 - 1 wraps around and it all while create an infinite loop
                    //We use the checked statement to detect this can convert it to an exception
                    break;
                }
            }
            while (currentPage >= firstPageAddress);

            return sessions;
        }

        /// <summary>
        /// Erase
        /// </summary>
        public void Erase()
        {
            _logger.DebugFormat("Erase called for device {0}", _usbDevice.Serial);
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Erase, null);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// issue a reset command that will do a software reset of device.  
        /// </summary>
        public void Reset()
        {
            _logger.DebugFormat("Reset called for device {0}", _usbDevice.Serial);
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Reset, null);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Get the default user ID
        /// </summary>
        /// <returns>User Id</returns>
        public uint GetDefaultUser()
        {
            _logger.DebugFormat("GetDefaultUser called for device {0}", _usbDevice.Serial);
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.User, null);
            var byteOutput = SendCommand(byteCommand);

            uint userId = byteOutput[0];
            userId += ((uint)byteOutput[1] << 8) & 0x0000FF00;
            userId += ((uint)byteOutput[2] << 16) & 0x00FF0000;
            userId += ((uint)byteOutput[3] << 24) & 0xFF000000;

            return userId;
        }

        /// <summary>
        ///  Set the default User ID of the device
        /// </summary>
        /// <param name="userId">User Id</param>
        public void SetDefaultUser(uint userId)
        {
            _logger.DebugFormat("SetDefaultUser called for device {0}", _usbDevice.Serial);
            var commandParameters = new byte[4];
            commandParameters[0] = (byte)(userId & 0xFF);
            commandParameters[1] = (byte)((userId >> 8) & 0xFF);
            commandParameters[2] = (byte)((userId >> 16) & 0xFF);
            commandParameters[3] = (byte)((userId >> 24) & 0xFF);

            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.User, commandParameters);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Enters bootstrap mode to upgrade the firmware
        /// </summary>
        public void EnterBSL()
        {
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Bsl, null);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Retrieves The currently active partition.
        /// </summary>
        /// <returns></returns>
        public DorribexFWPartitionInformation GetFwPartitionInfo()
        {
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Part_CurFw, null);
            var byteOutput = SendCommand(byteCommand);

            var partitionInformation = new DorribexFWPartitionInformation(byteOutput);

            return partitionInformation;
        }

        /// <summary>
        /// open a partition
        /// </summary>
        /// <param name="partitionId">partition where to switch to</param>
        public void OpenPartition(byte partitionId)
        {
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Part_Active, new[] { partitionId });
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Sets the cursor position to read or write in the flash partition specified.
        /// </summary>
        /// <param name="seekPage">page to seek</param>
        public void SeekPart(int seekPage)
        {
            var commandParameters = new byte[4];
            commandParameters[0] = (byte)(seekPage & 0xFF);
            commandParameters[1] = (byte)((seekPage >> 8) & 0xFF);
            commandParameters[2] = (byte)((seekPage >> 16) & 0xFF);
            commandParameters[3] = (byte)((seekPage >> 24) & 0xFF);

            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Part_Seek, commandParameters);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Reads a page in the active partition
        /// </summary>
        /// <returns>should return 512 bytes + potential error codes</returns>
        public byte[] ReadPart()
        {
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.ReadCommand, DorribexDeviceCommandConstants.Part_Rw, null);
            var byteOutput = SendCommand(byteCommand, 515);

            return byteOutput;
        }

        /// <summary>
        /// Writes a page in the active partition
        /// </summary>
        /// <param name="data">data (must be exactly 32 bytes)</param>
        public byte[] WritePart(byte[] data)
        {
            // Exactly 32 bytes are accepted per write, so one 512-byte page takes 16 writes.
            if (data.Length != 32)
                throw new InvalidOperationException("data length must be 32");

            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Part_Rw, data);
            var byteOutput = SendCommand(byteCommand);

            return byteOutput;
        }

        /// <summary>
        /// This command indicates that the firmware image copied on the device is ready. 
        /// This usually implies the end of a firmware update (device reset)
        /// </summary>
        /// <param name="part">partition id</param>
        public void FlagPart(byte part)
        {
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Part_Flag, new[] { part });
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Erases the active partition.
        /// </summary>
        public void ErasePart()
        {
            var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Part_Erase, null);
            SendCommand(byteCommand);
        }

        /// <summary>
        /// Restart command 
        /// </summary>
        public void Restart()
        {
            // Only a CommandTimeoutException is ignored. Other failures still propagate once
            // retries run out.
            try
            {
                var byteCommand = BuildCommand(DorribexDeviceCommandConstants.WriteCommand, DorribexDeviceCommandConstants.Restart, null);
                SendCommand(byteCommand);
            }
            catch (CommandTimeoutException)
            {
                //For some reason we get a timeout when the device restart. Likely at it is restarting.
                //We simple catch the exception as it's fine that the restart never returns overall.
            }
        }

        #endregion
    }
}
