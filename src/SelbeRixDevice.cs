/*
 * Drives a USB device through LibUsbDotNet. Every command runs on the single worker thread of its
 * own ActionQueue, so commands from several callers reach the device one at a time. The caller
 * blocks on an event while the worker writes the command to endpoint 2, reads the reply from
 * endpoint 2 and records the result or the exception, which is then rethrown on the caller's
 * thread. The device is opened on demand with configuration 1 and interface 1, and any failure
 * closes it so the next command reopens it.
 */
using System;
using System.Linq;
using System.Text;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.IO;
using SelbeRix.Exceptions;
using System.Threading;

namespace SelbeRix
{
    public class SelbeRixDevice : ISelbeRixDevice, IDisposable
    {
        // Timeouts
        const int WriteCommandTimeout = 500;    // In miliseconds
        const int ReadCommandTimeout = 5000;    // In miliseconds

        private LibUsbDotNet.UsbDevice _usbDevice;
        /// <summary>
        /// The parameterless ActionQueue starts one worker thread, which serializes all commands to
        /// this device.
        /// </summary>
        private ActionQueue _sendCommandQueue = new ActionQueue();
        private string _serial;
        private bool _disposed;

        public SelbeRixDevice(UsbDevice usbDevice)
        {
            _usbDevice = usbDevice;
            _serial = _usbDevice.Info.SerialString;
        }

        public bool IsOpen
        {
            get { return _usbDevice != null ? _usbDevice.IsOpen : false; }
        }

        public bool IsCDC { get { return true; } }

        public string DeviceLocation
        {
            get {
                if(_usbDevice != null)
                    return _usbDevice.UsbRegistryInfo.DeviceProperties["LocationInformation"].ToString();
                return String.Empty;
            }
        }

        public string Serial
        {
            get { return _serial; }
        }

        public void Open()
        {
            // The configuration is set and the interface claimed even when the device was already
            // open.
            if (!_usbDevice.IsOpen)
            {
                bool openSucceed = _usbDevice.Open();
                if (!openSucceed) throw new OpenUsbException(string.Format("Unable to open the usb device [{0}]", _usbDevice.Info.SerialString));
            }
            
            IUsbDevice wholeUsbDevice = _usbDevice as IUsbDevice;

            bool setConfigSucceed = wholeUsbDevice.SetConfiguration(1);
            if (!setConfigSucceed) throw new OpenUsbException(string.Format("Unable to set configuration on usb device [{0}]", _usbDevice.Info.SerialString));

            bool claimInterfaceSucceed = wholeUsbDevice.ClaimInterface(1);
            if (!claimInterfaceSucceed) throw new OpenUsbException(string.Format("Unable to claim interface 1 on usb device [{0}]", _usbDevice.Info.SerialString));
        }

        public void Close()
        {
            if (!_usbDevice.IsOpen) return;

            IUsbDevice wholeUsbDevice = _usbDevice as IUsbDevice;

            // Both release and close are attempted before either failure is reported, and a
            // release failure is thrown first.
            bool releaseInterfaceSucceed = wholeUsbDevice.ReleaseInterface(1);
            bool closeSucceed = _usbDevice.Close();
            
            if (!releaseInterfaceSucceed) throw new CloseUsbException(string.Format("Unable to release interface 1 on usb device [{0}]", _usbDevice.Info.SerialString));
            if (!closeSucceed) throw new CloseUsbException(string.Format("Unable to close usb device [{0}]", _usbDevice.Info.SerialString));
        }
        
        private delegate bool StopReading(Byte[] readBuffer, int bytesRead);

        private byte[] SendCommandInternal(byte[] command, StopReading stopReadingDelegate)
        {
	        byte[] result = null;
            AutoResetEvent signal = new AutoResetEvent(false);
            Exception exDuringSendCommand = null;

            // Dispose sets the queue to null, so commands sent after disposal fail here.
            if(_sendCommandQueue == null)
                throw new UsbException("command queue is null. Device is plugged out");

            _sendCommandQueue.EnqueueAction(() =>
            {
                try
                {
	                // This reopens the device after an earlier failure closed it.
	                if (!IsOpen) Open();

	                string strCommand = Encoding.UTF8.GetString(command);

	                // Write
	                using (UsbEndpointWriter writer = _usbDevice.OpenEndpointWriter(WriteEndpointID.Ep02))
	                {
		                int bytesWritten;
		                ErrorCode ec = writer.Write(command, WriteCommandTimeout, out bytesWritten);
		                if (ec != ErrorCode.Success)
		                {
			                throw new WriteCommandUsbException(string.Format("There was an error sending the command [{0}] to the device [{1}]. Error code : [{2}]", strCommand, _usbDevice.Info.SerialString, ec.ToString()));
		                }
	                }
	                // Read
	                using (UsbEndpointReader reader = _usbDevice.OpenEndpointReader(ReadEndpointID.Ep02))
	                {
		                using (MemoryStream ms = new MemoryStream())
		                {

			                bool keepReading = true;
			                int timeOut = 0;
			                while (keepReading)
			                {
				                int lengthRead;
				                Byte[] readBuffer = new Byte[1024];
				                // Each read waits up to 500 ms, and a timed-out read is not an
				                // error: it counts as an empty read.
				                ErrorCode ec = reader.Read(readBuffer, WriteCommandTimeout, out lengthRead);
				                if (ec != ErrorCode.Success && ec != ErrorCode.IoTimedOut)
				                {
					                throw new UsbException(string.Format("There was an error reading the output of command [{0}] from the device [{1}]. Error code : [{2}]", strCommand, _usbDevice.Info.SerialString, ec.ToString()));
				                }

				                if (lengthRead > 0)
				                {
					                ms.Write(readBuffer, 0, lengthRead);
					                // The stop test sees only the chunk just read, not the whole
					                // reply.
					                bool shouldStop = stopReadingDelegate(readBuffer, lengthRead);
					                if (shouldStop)
						                keepReading = false;
				                }
				                else
				                {
					                // Only a read that brings nothing counts toward the timeout.
					                timeOut += WriteCommandTimeout;
				                }

				                reader.Flush();

				                // Only empty reads add to the timeout. Ten of them reach 5000 ms
				                // and throw, and reads that bring data do not reset the count.
				                if (timeOut == ReadCommandTimeout && keepReading)
				                {
					                throw new CommandTimeoutException(string.Format("Reading command [{0}] output timeout", strCommand), command);
				                }
			                }
			                result = ms.ToArray();
		                }
	                }
                }
                catch(Exception ex)
                {
                    // Closing here is best effort: its exceptions are swallowed so that the
                    // original error is the one reported.
                    try
                    {
                        Close();
                    }
                    catch { }
                    exDuringSendCommand = ex;
                }

                // The event is set outside the try, so the waiting caller is woken on success and
                // failure alike.
                signal.Set();
            });

            // This blocks the calling thread until the worker has run this command, after any
            // commands queued before it.
            signal.WaitOne();
            signal.Dispose();
            if (exDuringSendCommand != null)
                throw exDuringSendCommand;
            
            return result;
        }

        public byte[] SendCommand(byte[] command)
        {
            // Reading ends when the last byte of a received chunk is the carriage return.
            return SendCommandInternal(command, (readBuffer, bytesRead) => readBuffer[bytesRead-1] == DorribexDeviceCommandConstants.EndOfCommand );
        }

        public byte[] SendCommand(byte[] command, int expectedByteCount)
        {
	        int currentByteCount = 0;
            return SendCommandInternal(command, (readBuffer, bytesRead) =>
            {
	            currentByteCount += bytesRead;
	            // The running total is captured per call, and reading stops only when it equals
	            // the expected count exactly; otherwise reading goes on until the timeout.
	            return currentByteCount == expectedByteCount;
            });
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Close errors are ignored during disposal.
                    if (_usbDevice.IsOpen)
                    {
                        try
                        {
                            Close();
                        }
                        catch { }
                    }
                    _usbDevice = null;

                    // Shutdown enqueues the exit signal and joins the worker thread before the
                    // queue is dropped.
                    _sendCommandQueue.Shutdown(true);
                    _sendCommandQueue = null;
                }
            }
            _disposed = true;
        }

        ~SelbeRixDevice()
        {
            // From the finalizer only the disposed flag is set; the device and the queue are not
            // touched.
            Dispose(false);
        }

        #endregion       
    }
}
