/*
 * Flashes firmware onto a device through a native FirmwareUpdate.dll. FlashFirmware writes a CRLF
 * copy of the firmware text Hff holds when one is needed, and switches a CDC device into BSL once.
 * It then runs the native update on a background task that forwards progress to the caller's
 * Delegate. A failure report of -1 is held back until the native call returns, and the third
 * failure report restarts the whole flash, at most once per instance. The native entry point is
 * called through DllImport, and if that throws it is loaded with LoadLibrary from the application
 * folder.
 */
using log4net;
using System;
using SelbeRix.Exceptions;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace SelbeRix.FirmwareUpdate
{
    public class TIFirmwareUpdater : FirmwareUpdaterBase
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private ISelbeRixDevice _usbDevice = null;
        /// <summary>
        /// Set after the first BSL entry attempt, even when that attempt timed out, so a restart
        /// and any later flash on this instance skip the BSL command.
        /// </summary>
        private bool _alreadyEnterBSL = false;
        /// <summary>
        /// Once set, no further automatic restart happens for the rest of this instance's life, so
        /// at most one restart follows the first run.
        /// </summary>
        private bool _alreadyRetried = false;

        /// <summary>
        /// Cdecl signature of the native export, used only to call the function pointer that
        /// GetProcAddress finds in the fallback path.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UpdateFirmwareDelegate(string filename, MulticastDelegate callback);
        /// <summary>
        /// Resolved through the normal DLL search on first call; if that lookup or the call throws,
        /// UpdateFirmwareInternal tries again through LoadLibrary.
        /// </summary>
        [DllImport("FirmwareUpdate.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern private void UpdateFirmware(string filename, MulticastDelegate callback);

        public TIFirmwareUpdater(ISelbeRixDevice usbDevice)
        {
            _usbDevice = usbDevice;
        }


        /// <summary>
        /// Takes its content from Hff.FirmwareFileContent, not from filePath; filePath is checked
        /// for existence, compared with that content and supplies the output file name.
        /// </summary>
        protected string PrepareFirmwareFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new ArgumentException(string.Format("File {0} doesn't exist", filePath));

            // Hff was loaded by the base FlashFirmware before this runs, so this is the text that
            // gets compared and written.
            string firmware = Hff.FirmwareFileContent;

            // True when the content has no carriage return at all, so every bare newline must
            // become CRLF before the native tool reads it. Content that isn't the file's own text,
            // as from an .hff file, is written to a copy too.
            bool needsMSDosLineEnding = firmware.IndexOf('\r') == -1;
            if (needsMSDosLineEnding || firmware != File.ReadAllText(filePath))
            {
                string pathInMyDoc = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                string pathFolder = System.IO.Path.Combine(pathInMyDoc, "Dorribex\\Firmware");
                if (!Directory.Exists(pathFolder))
                    Directory.CreateDirectory(pathFolder);

                // Every file already in the folder is deleted first, so only the newest copy
                // remains; a file that can't be deleted is left and the write goes on.
                var filesFound = Directory.GetFiles(pathFolder);
                foreach(var fileFound in filesFound)
                {
                    try
                    {
                        File.Delete(fileFound);
                    }
                    catch
                    {

                    }
                }

                // Keeps the original file name and extension inside the Dorribex\Firmware folder
                // under the user's documents.
                var pathTemp = System.IO.Path.Combine(pathFolder, Path.GetFileNameWithoutExtension(filePath) + Path.GetExtension(filePath));
                _logger.InfoFormat("Firmware file path : {0}", pathTemp);

                if (!File.Exists(pathTemp))
                {
                    using (File.Create(pathTemp))
                    {
                        //Yes, we create the file and close it below using block
                    }
                }

                using (StreamWriter writer = new StreamWriter(pathTemp))
                {
                    // For example "A\nB" becomes "A\r\nB"; WriteLine then adds one more line
                    // ending at the end of the copy.
                    string firmwareString = needsMSDosLineEnding ? firmware.Replace("\n", "\r\n") : firmware;
                    writer.WriteLine(firmwareString);
                }
                // The copy's path is returned instead of the caller's, and the finally block in
                // FlashFirmware uses that difference to know there is a copy to delete.
                filePath = pathTemp;
            }
            return filePath;
        }

        protected override void FlashFirmware()
        {
            // Runs before the BSL switch so a missing input file throws before the device changes
            // mode. FilePath keeps the caller's file, so a retry prepares it again.
            string firmwarePath = PrepareFirmwareFile(FilePath);

            // Only a CDC device is sent the BSL command; other devices go straight to the native
            // update.
            if (_usbDevice.IsCDC && !_alreadyEnterBSL)
            {
                try
                {
                    var executor = new DorribexDeviceCommandExecutor(_usbDevice);
                    executor.EnterBSL();
                }
                catch (CommandTimeoutException ex)
                {
                    _logger.ErrorFormat("Command timeout during enter BLS, but should still be in BSL. Ex: {0}", ex.ToString());
                }

                _alreadyEnterBSL = true;
            }

            // The flash runs on a task, so this method returns at once and the flash outcome
            // reaches the caller only through Delegate.
            Task.Factory.StartNew(() =>
                {
                    bool retry = false;
                    try
                    {
                        #region update via DllImport

                        {
                            bool failed = false;
                            short count = 0;
                            string failure = null;
                            // Waits three seconds on the task thread before each native call, a
                            // restart included.
                            System.Threading.Thread.Sleep(3000);

                            // The flags below are read once this call returns, so only reports
                            // made during the call decide between restart and failure.
                            UpdateFirmwareInternal(
                                firmwarePath,
                                new DelegateNotify((p, s) =>
                                {
                                    // -1 marks a failure report; only the latest failure message
                                    // is kept, and from then on progress reports are logged but
                                    // not passed to the caller.
                                    if (p == -1)
                                    {
                                        _logger.InfoFormat("flashing firmware failed : {0} - {1}", p, s);
                                        failed = true;
                                        failure = s;
                                        count++;

                                        // On the third failure report the whole flash runs once
                                        // more, when this run has ended; the restarted run reports
                                        // through its own closure.
                                        if (count == 3 && !_alreadyRetried)
                                        {
                                            retry = true;
                                            _alreadyRetried = true;
                                        }
                                    }
                                    else
                                    {
                                        if (!failed)
                                        {
                                            _logger.InfoFormat("flashing firmware progress : {0} - {1}", p, s);
                                            Delegate(p, s);
                                        }
                                        else
                                        {
                                            _logger.InfoFormat("flashing firmware failed : {0} - {1}", p, s);
                                            //let it go ... the failure is reported when the run ends
                                        }
                                    }

                                })
                            );

                            // The restart runs PrepareFirmwareFile again and, with
                            // _alreadyEnterBSL set, skips BSL and starts a new task; this task
                            // then ends without reporting anything.
                            if (retry)
                            {
                                _logger.InfoFormat("flashing firmware failed. Will retry!");
                                this.FlashFirmware();
                            }
                            else if (failed)
                            {
                                // A failure is reported once, after the native call ends, with the
                                // last failure message.
                                Delegate(-1, failure);
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the native update, its LoadLibrary fallback or a
                        // restart's file preparation is reported as progress -1 with the exception
                        // message.
                        _logger.ErrorFormat("Error during recovering. Exception : {0}", ex);
                        Delegate(-1, ex.Message);
                    }
                    finally
                    {
                        // Removes the converted copy, unless a retry has written its own in its
                        // place; the caller's file stays.
                        if (!retry && firmwarePath != FilePath && File.Exists(firmwarePath))
                        {
                            try
                            {
                                File.Delete(firmwarePath);
                            }
                            catch
                            {

                            }
                        }
                    }
                });

        }

        /// <summary>
        /// Any exception from the DllImport call, such as the DLL not being found on the search
        /// path, leads to a second attempt that loads FirmwareUpdate.dll by full path from the
        /// entry assembly's folder.
        /// </summary>
        private void UpdateFirmwareInternal(string filePath, DelegateNotify del)
        {
            try
            {
                UpdateFirmware(filePath, del);
            }
            catch (Exception ex)
            {
                //#43840
                _logger.ErrorFormat("Updating firmware failed with DllImport. Will try LoadLibrary. Exception : {0}", ex);
                string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string dllName = Path.Combine(directory, "FirmwareUpdate.dll");
                IntPtr dllHandle = NativeMethods.LoadLibrary(dllName);
                if (dllHandle == IntPtr.Zero)
                    throw new InvalidOperationException("LoadLibrary IntPrt is Zero");

                try
                {
                    IntPtr updateFirmwareFuncHandle = NativeMethods.GetProcAddress(dllHandle, "UpdateFirmware");
                    if (updateFirmwareFuncHandle == IntPtr.Zero)
                        throw new InvalidOperationException("LoadLibGetProcAddressrary IntPrt is Zero");

                    // Wraps the exported function pointer in the Cdecl delegate so the same
                    // progress callback can be passed to it.
                    UpdateFirmwareDelegate del2 = (UpdateFirmwareDelegate)Marshal.GetDelegateForFunctionPointer(updateFirmwareFuncHandle, typeof(UpdateFirmwareDelegate));
                    del2(filePath, del);
                }
                finally
                {
                    // The library is freed whether the call returns or throws; an exception still
                    // propagates out to the task's catch.
                    NativeMethods.FreeLibrary(dllHandle);
                }
            }
        }
    }
}
