using System;

namespace SelbeRix.Exceptions
{
    /// <summary>
    /// Exception in case of Dorribex device closing error
    /// </summary>
    public class CloseUsbException : UsbException
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="message"></param>
        public CloseUsbException(string message)
            : base(message)
        {
        }

    }
}
