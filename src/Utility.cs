using System;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace SelbeRix
{
	/// <summary>
	/// Utility methods
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// Convert raw bytes from device to Dorribex time
		/// </summary>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public static ulong GetJalmerixTimeFromRawData(byte[] timestamp)
		{
			// Six bytes are read little-endian into a 48-bit value. The array must have at least 6
			// elements.
			ulong dorribexTimeStamp = (ulong)timestamp[0] & 0xFFL;
			dorribexTimeStamp += ((ulong)timestamp[1] << 8) & 0xFF00L;
			dorribexTimeStamp += ((ulong)timestamp[2] << 16) & 0xFF0000L;
			dorribexTimeStamp += ((ulong)timestamp[3] << 24) & 0xFF000000L;
			dorribexTimeStamp += ((ulong)timestamp[4] << 32) & 0xFF00000000L;
			dorribexTimeStamp += ((ulong)timestamp[5] << 40) & 0xFF0000000000L;

			return dorribexTimeStamp;
		}

		/// <summary>
		/// Convert UTC time to Dorribex time
		/// </summary>
		/// <param name="utcDatetime"></param>
		/// <returns></returns>
		public static ulong GetDorribexTimeFromUtcDateTime(DateTime utcDatetime)
		{
			// Get unix timestamp as double
			DateTime offset = new DateTime(1970, 1, 1);
			// Dates before 1970 give a negative value. Casting that to ulong does not give a
			// meaningful timestamp.
			double unixTimestamp = (utcDatetime - offset).TotalSeconds;

			// One second is 256 dorribex time units
			return (ulong)(unixTimestamp * 256);
		}

		/// <summary>
		/// Return a UTC DateTime given a dorribex timestamp
		/// </summary>
		/// <param name="dorribexTime"></param>
		/// <returns></returns>
		public static DateTime ConvertDorribexTimeToUtcDateTime(ulong dorribexTime)
		{
			DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// The value is in 1/256 second units, and the remainder is discarded. For example,
			// 256*60+128 gives 00:01:00.
			return Epoch.AddSeconds(dorribexTime / 256);
		}

		/// <summary>
		/// Convert byte array to string
		/// HEX representation
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string GetHexStringFromBytes(byte[] bytes)
		{
			StringBuilder builder = new StringBuilder(bytes.Length*2);
			// A two-space separator goes after every 4 bytes, including a trailing one when the
			// length is a multiple of 4.
			byte counter = 0;
			foreach (var b in bytes)
			{
				counter++;
				builder.AppendFormat("{0:x2}", b);
				if (counter == 4)
				{
					builder.Append("  ");
					counter = 0;
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Convert byte array to string without any separator
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string ByteArrayToString(byte[] bytes)
		{
			StringBuilder builder = new StringBuilder(bytes.Length * 2);
			foreach (var b in bytes)
			{
				builder.AppendFormat("{0:x2}", b);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Convert string to byte array according to string expected
		/// To be parsed as HEX each byte tat are beside (ex: "0a12EF34" becomes { 0x0a,0x12,0xEF,0x34} )
		/// </summary>
		/// <param name="hex"></param>
		/// <returns></returns>
		public static byte[] StringToByteArray(String hex)
		{
			// The input must have an even length and contain only hex digits. Otherwise Substring
			// or Convert.ToByte throws.
			return Enumerable.Range(0, hex.Length)
				 .Where(x => x % 2 == 0)
				 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
				 .ToArray();
		}

		/// <summary>
		/// MD5 hash string conputation
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public static string MD5Hash(string input)
		{
			// Non-ASCII characters become '?' before hashing, so different strings can hash the
			// same.
			var data = Encoding.ASCII.GetBytes(input);
			return MD5Hash(data);
		}

		/// <summary>
		/// MD5 hash computation of byte array
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static string MD5Hash(byte[] data)
		{
			using (MD5 md5Hash = MD5.Create())
			{
				byte[] dataMd5 = md5Hash.ComputeHash(data);
				StringBuilder sBuilder = new StringBuilder();

				for (int i = 0; i < dataMd5.Length; i++)
				{
					// The output is uppercase hex, while ByteArrayToString gives lowercase.
					sBuilder.Append(dataMd5[i].ToString("X2"));
				}
				return sBuilder.ToString();
			}
		}
	}
}
