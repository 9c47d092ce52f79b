using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelbeRix
{
	/// <summary>
	/// RC4 encryption or decryption routines
	/// </summary>
	public static class RC4
	{
		/// <summary>
		/// Encrypt using RC4
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static string Encrypt(string key, string data)
		{
			// Key and text are UTF-16 encoded and the output is Base64. Decrypt must use the same
			// encodings.
			var encodingType = Encoding.Unicode;
			return Convert.ToBase64String(Encrypt(encodingType.GetBytes(key), encodingType.GetBytes(data)));
		}

		/// <summary>
		/// Decrypt using RC4
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static string Decrypt(string key, string data)
		{
			var encodingType = Encoding.Unicode;
			return encodingType.GetString(Encrypt(encodingType.GetBytes(key), Convert.FromBase64String(data)));
		}

		/// <summary>
		/// Encrypt using RC4
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static byte[] Encrypt(byte[] key, byte[] data)
		{
			// RC4 is symmetric, so Encrypt and Decrypt run the same keystream XOR.
			return EncryptOutput(key, data).ToArray();
		}

		/// <summary>
		/// Decrypt using RC4
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static byte[] Decrypt(byte[] key, byte[] data)
		{
			return EncryptOutput(key, data).ToArray();
		}

		/// <summary>
		/// RC4 Encrypt initialization
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private static byte[] EncryptInitialize(byte[] key)
		{
			byte[] s = Enumerable.Range(0, 256)
			  .Select(i => (byte)i)
			  .ToArray();

			for (int i = 0, j = 0; i < 256; i++)
			{
				// An empty key gives a divide-by-zero here.
				j = (j + key[i % key.Length] + s[i]) & 255;

				Swap(s, i, j);
			}

			return s;
		}

		/// <summary>
		/// RC$ encryption output computatoin
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		private static IEnumerable<byte> EncryptOutput(byte[] key, IEnumerable<byte> data)
		{
			byte[] s = EncryptInitialize(key);

			int i = 0;
			int j = 0;

			// The state is captured by a lazy Select, so every enumeration would advance the
			// keystream again. ToArray makes it run exactly once.
			return data.Select((b) =>
			{
				i = (i + 1) & 255;
				j = (j + s[i]) & 255;

				Swap(s, i, j);

				return (byte)(b ^ s[(s[i] + s[j]) & 255]);
			});
		}

		/// <summary>
		/// Swap in place
		/// </summary>
		/// <param name="s"></param>
		/// <param name="i"></param>
		/// <param name="j"></param>
		private static void Swap(byte[] s, int i, int j)
		{
			var c = s[i];
			s[i] = s[j];
			s[j] = c;
		}
	}
}
