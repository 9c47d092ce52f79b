using System;

namespace SelbeRix.Exceptions
{
    /// <summary>
    /// Exception raised when command can't be written to Dorribex device for Communication Device Class (CDC)
    /// </summary>
    public class WriteCommandUsbException : UsbException
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="message"></param>
        public WriteCommandUsbException(string message)
            : base(message)
        {
        }

    }
}
