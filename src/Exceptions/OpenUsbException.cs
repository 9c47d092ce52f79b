using System;

namespace SelbeRix.Exceptions
{
    /// <summary>
    /// Exception in case of Dorribex device openning error
    /// </summary>
    public class OpenUsbException : UsbException
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="message"></param>
        public OpenUsbException(string message)
            : base(message)
        {
        }
    }
}
