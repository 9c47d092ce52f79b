/*
 * Writes HX firmware images to a device's flash partitions on a background task, then flags the
 * main slot and restarts the device. The main image goes to slot 0x01. A second image goes to slot
 * 0x03 when the bootloader revision and model qualify. Each image is bracketed by its record in
 * partition 0x04: the record is written with pending set, the data is erased, written in 512-byte
 * pages and verified by read-back MD5, and then the record is rewritten with pending cleared. On
 * failure, the partition helpers close by opening 0xFF, then rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SelbeRix.Model;
using log4net;
namespace SelbeRix.FirmwareUpdate
{
    public class HXFirmwareUpdater : FirmwareUpdaterBase
    {
        private ISelbeRixDevice _usbDevice;
        /// <summary>
        /// Shared command channel for every partition helper. Each sequence opens a partition,
        /// seeks, reads or writes, then closes.
        /// </summary>
        private DorribexDeviceCommandExecutor cmdExec;

        public HXFirmwareUpdater(ISelbeRixDevice usbDevice)
        {
            _usbDevice = usbDevice;
            cmdExec = new DorribexDeviceCommandExecutor(_usbDevice);
        }

        protected override void FlashFirmware()
        {
            // Runs on a task so the caller returns at once. Progress goes only through Delegate: 0
            // before writing, 100 after the slot is flagged, or -1 with the exception message if
            // any step throws, including the restart.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    _logger.InfoFormat("Firmware update 0%");
                    Delegate.Invoke(0, "");
                    performPrepareFirmwareUpdate();
                    _logger.InfoFormat("Firmware update 100%");
                    Delegate.Invoke(100, "");
                    // Reached only after every write and the flag succeeded.
                    cmdExec.Restart();
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Error during HX firmware updates. Exception : {0}", ex);
                    Delegate.Invoke(-1, ex.Message);
                }
            });
        }

        private void performPrepareFirmwareUpdate()
        {
            _logger.InfoFormat("performPrepareFirmwareUpdate");
            performWriteFirmwareFile();
            // Slot 0x01 is flagged only after all image writes returned. cy_slot is written but
            // not flagged here.
            flagPart(p_slot0);
        }

        private bool needsCyFirmware()
        {
            DorribexDeviceGeneralInformation deviceInformation = cmdExec.GetGeneralInformation();
            Version version = new Version(deviceInformation.HxBslRevision);
            Version needsCyBslVersion = new Version("2.0.0");
            // Major, minor and build must each be at least 2, 0 and 0. "2.3.1" passes and "1.9.9"
            // fails on major. A two-part "2.0" fails because Version sets Build to -1.
            bool correctHxBsl = (version.Major >= needsCyBslVersion.Major && version.Minor >= needsCyBslVersion.Minor && version.Build >= needsCyBslVersion.Build);
            // Exact, case-sensitive match against either spelling.
            bool correctModel = deviceInformation.Model.Equals("HXSMART") || deviceInformation.Model.Equals("Hx Smart");
            return (correctHxBsl && correctModel);
        }

        private void performWriteFirmwareFile()
        {
            bool needsCyFirm = needsCyFirmware();
            try
            {
                performWriteFirmware(Hff.GetBin(), Hff.GetBinAddr(), Hff.GetRevision(), p_slot0);
                // The second image reuses the main revision string and is skipped when Hff has no
                // such binary.
                if (needsCyFirm && (Hff.GetCyBin() != null))
                {
                    performWriteFirmware(Hff.GetCyBin(), Hff.GetCyBinAddr(), Hff.GetRevision(), cy_slot);
                }
            }
            finally
            {
            }

        }

        private void performWriteFirmware(byte[] bin, uint binAddr, String revision, byte part)
        {
            _logger.InfoFormat("performWriteFirmware");
            
            // The encoded bytes are what is written and verified. A null result stops before the
            // partition record is touched.
            byte[] file = DorribexFirmwareFile.encodeBin(bin);
            if (file == null) throw new InvalidOperationException(String.Format("Unable to write firmware with this firmware file. Firmware revision might be not good."));

            //open partition info
            DorribexFWPartitionInformation partInfo = performReadPartitionInfo(part);
            //Update partition information and write new firmware
            partInfo.Pending = true;
            // DataLength and DataEncodedMD5 describe the encoded bytes, while DataDecodedMD5
            // hashes the raw binary.
            partInfo.DataDate = DateTime.UtcNow;
            partInfo.DataLength = (UInt32)file.Length;
            partInfo.DataAddr = binAddr;
            partInfo.DataDecodedMD5 = Utility.MD5Hash(bin);
            partInfo.DataEncodedMD5 = Utility.MD5Hash(file);
            partInfo.DataReveision = revision;

            //update the partition table info
            performWritePartitionInfo(partInfo);

            //writing the firmware file
            performWriteFile(file, part);

            //unmark the pending bit significating that we've succefully programmed a block
            partInfo.Pending = false;
            // The same record is rewritten with pending cleared. This happens only after the write
            // and the MD5 check both succeeded.
            performWritePartitionInfo(partInfo);
        }


        private DorribexFWPartitionInformation readFWPartitionInfo()
        {
            _logger.InfoFormat("readFWPartitionInfo");
            return cmdExec.GetFwPartitionInfo();
        }

        private DorribexFWPartitionInformation performReadPartitionInfo(byte part)
        {
            _logger.InfoFormat("performReadPartitionInfo");
            // Starts from a closed state before opening the info partition.
            closePart();
            openPart(SFS_PART_INFO);
            // The slot number is the seek index inside the info partition.
            // performWritePartitionInfo seeks by PartitionId the same way.
            seekPart(part);
            byte[] dataPage = readPagePart();
            closePart();
            DorribexFWPartitionInformation partInfo = new DorribexFWPartitionInformation(dataPage);
            return partInfo;
        }

        private void performWritePartitionInfo(DorribexFWPartitionInformation partInfo)
        {
            _logger.InfoFormat("performWritePartitionInfo");
            openPart(SFS_PART_INFO);
            seekPart((int)partInfo.PartitionId);
            writePagePart(partInfo.GetPageData());
            closePart();
        }

        private void performWriteFile(byte[] data, byte part)
        {
            _logger.InfoFormat("performWriteFile");
            _logger.InfoFormat("Opening");
            openPart(part);
            _logger.InfoFormat("Erasing");
            erasePart();

            _logger.InfoFormat("Writing");
            writeFilePart(data);
            _logger.InfoFormat("Checking");
            if (!compareFile(data))
            {
                _logger.ErrorFormat("Not same when comparing written firmware to partition and what we have in app");
                // The pending bit stays set and the slot is not flagged.
                closePart();
                throw new InvalidOperationException("The firmware read back from the partition is not the one written");
            }
            else
            {
                _logger.InfoFormat("Compare firmware completed and is the same.");
            }
            _logger.InfoFormat("Closing");
            closePart();

        }

        private void closePart()
        {
            try
            {
                // Opening 0xFF serves as close. Errors are swallowed so callers in catch blocks
                // rethrow their original exception rather than a close failure.
                cmdExec.OpenPartition(0xFF);
            }
            catch { }
        }

        private void openPart(byte part)
        {
            cmdExec.OpenPartition(part);
        }

        private void seekPart(int part)
        {
            try
            {
                // Closes before rethrowing. erasePart, readPagePart, writePagePart, writeFilePart
                // and compareFile follow the same pattern.
                cmdExec.SeekPart(part);
            }
            catch
            {
                closePart();
                throw;
            }
        }

        private void erasePart()
        {
            try
            {
                cmdExec.ErasePart();
            }
            catch
            {
                closePart();
                throw;
            }
        }

        private byte[] readPagePart()
        {
            try
            {
                return cmdExec.ReadPart();
            }
            catch
            {
                closePart();
                throw;
            }
        }

        private void writePagePart(byte[] dataPage)
        {
            try
            {
                // Sends 32-byte slices, so a 512-byte page takes 16 WritePart calls. The page
                // length must be a multiple of 32, or the last Array.Copy throws.
                for (int i = 0; i < dataPage.Length; i += 32)
                {
                    byte[] dataSlice = new byte[32];
                    Array.Copy(dataPage, i, dataSlice, 0, dataSlice.Length);
                    cmdExec.WritePart(dataSlice);
                }
            }
            catch
            {
                closePart();
                throw;
            }
        }

        private void flagPart(byte part)
        {
            _logger.InfoFormat("flagPart");
            cmdExec.FlagPart(part);
        }

        private void writeFilePart(byte[] file)
        {
            try
            {
                int sizeFile = file.Length;
                int pageToRead = sizeFile / 512;
                int restToRead = sizeFile % 512;
                // Example: a 1300-byte file gives two full pages from offsets 0 and 512, then 276
                // bytes from 1024 in a zeroed 512-byte page, so three pages are written.
                seekPart(0);
                int cursor = 0;
                for (int i = 0; i < pageToRead; i++)
                {
                    byte[] tmpPage = new byte[512];
                    Array.Copy(file, cursor, tmpPage, 0, tmpPage.Length);
                    cursor += 512;
                    writePagePart(tmpPage);
                }
                if (restToRead != 0)
                {
                    byte[] tmpPage = new byte[512];
                    for (int i = 0; i < restToRead; i++) tmpPage[i] = 0;
                    Array.Copy(file, cursor, tmpPage, 0, restToRead);
                    writePagePart(tmpPage);
                }
                _logger.InfoFormat("WRITE firmware completed");
            }
            catch
            {
                closePart();
                throw;
            }
        }

        private byte[] readFile(int size)
        {
            List<byte> listByte = new List<byte>();
            int sizeFile = size;
            int pageToRead = sizeFile / 512;
            int restToRead = sizeFile % 512;
            seekPart(0);
            // Successive reads after seeking to 0 are taken as consecutive pages. The last page is
            // cut to the remainder, so 1300 bytes come back as 512 + 512 + 276.
            for (int i = 0; i < pageToRead; i++)
            {
                byte[] tmpPage = readPagePart();
                listByte.AddRange(tmpPage);
            }
            if (restToRead != 0)
            {
                byte[] tmpPage = readPagePart();
                listByte.AddRange(tmpPage.Take(restToRead));
            }
            _logger.InfoFormat("READ firmware completed");
            return listByte.ToArray();
        }


        private bool compareFile(byte[] file)
        {
            try
            {
                byte[] tmpFile = readFile(file.Length);
                string md5App = Utility.MD5Hash(file);
                string md5Device = Utility.MD5Hash(tmpFile);
                _logger.InfoFormat("MD5 on file {0}", md5App);
                _logger.InfoFormat("MD5 on device {0}", md5Device);
                // The zero padding past the file end is not compared, because readFile trims to
                // the same size. The length check also catches a short read-back.
                return md5App.Equals(md5Device) && file.Length == tmpFile.Length;
            }
            catch
            {
                closePart();
                throw;
            }
        }

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Partition holding the per-slot information records, distinct from firmware slots 0x01 to
        /// 0x03.
        /// </summary>
        static byte SFS_PART_INFO = 0x04;
        static byte p_slot0 = 0x01;
        static byte p_slot1 = 0x02;
        static byte p_slot2 = 0x03;
        /// <summary>
        /// The second image is stored in slot 0x03.
        /// </summary>
        static byte cy_slot = p_slot2;
    }
}
