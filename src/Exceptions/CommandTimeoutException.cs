using System;
using System.Linq;

namespace SelbeRix.Exceptions
{
	/// <summary>
	/// Exception raised when time out reading command response from device
	/// </summary>
	public class CommandTimeoutException : UsbException
	{
		/// <summary>
		/// Command sent to device that create the timeout exception
		/// </summary>
		public byte[] Command { get; set; }

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="message"></param>
		/// <param name="command"></param>
		public CommandTimeoutException(string message, byte[] command) : base(message)
		{
			// The command array is kept by reference, not copied.
			Command = command;
		}
	}
}
