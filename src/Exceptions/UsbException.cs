using System;

namespace SelbeRix.Exceptions
{
	/// <summary>
	/// General USB exception type
	/// </summary>
	public class UsbException : Exception
	{
		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="message"></param>
		public UsbException(string message)
			: base(message)
		{
		}
	}
}
