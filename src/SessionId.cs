using System;
using System.Text;

namespace SelbeRix
{
	/// <summary>
	/// Structure to represent Version Number
	/// </summary>
	public struct HexNumVersion
	{
		// Hex major.minor.subminor in 8bits each
		private byte _major;
		/// <summary>
		/// Each part is one byte, so the version covers 0.0.0 to 255.255.255.
		/// </summary>
		private byte _minor;
		private byte _subMinor;

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="major"></param>
		/// <param name="minor"></param>
		/// <param name="subminor"></param>
		public HexNumVersion(byte major, byte minor, byte subminor)
		{
			_major = major;
			_minor = minor;
			_subMinor = subminor;
		}

		/// <summary>
		/// Major part of Version
		/// </summary>
		public byte Major
		{
			get { return _major; }
		}

		/// <summary>
		/// Minor part of Version
		/// </summary>
		public byte Minor
		{
			get { return _minor; }
		}

		/// <summary>
		/// SubMinor part of Version
		/// </summary>
		public byte SubMinor
		{
			get { return _subMinor; }
		}

		/// <summary>
		/// To string implementation showing full integer part
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return string.Format("{0}.{1}.{2}", Major, Minor, SubMinor);
		}
	}

	/// <summary>
	/// Session Id to unique identify each recording
	/// </summary>
	public class SessionId
	{
		/// <summary>
		/// Dorribex time
		/// </summary>
		public ulong Timestamp { get; set; }

		/// <summary>
		/// Your softare id in ASCII
		/// </summary>
		public string SoftwareId { get; set; }

		/// <summary>
		/// Your software protocol id
		/// </summary>
		public uint SoftwareProtocol { get; set; }

		/// <summary>
		/// Logging user
		/// </summary>
		public uint UserId { get; set; }

		/// <summary>
		/// Device Unique ID in ASCII
		/// </summary>
		public string DeviceUid { get; set; }

		/// <summary>
		/// Raw bytes this instance was created from.
		/// </summary>
		public byte[] RawBytes { get; set; }

		/// <summary>
		/// Firmware revision in HEX NUM
		/// </summary>
		public HexNumVersion Firmware { get; set; }

		/// <summary>
		/// Empty Ctor
		/// </summary>
		public SessionId()
		{
		}

		/// <summary>
		/// Ctor. Instanciate itself from raw bytes array
		/// </summary>
		/// <param name="sessionIdRawBytes"></param>
		public SessionId(byte[] sessionIdRawBytes)
		{
			// The array is stored by reference, so later edits by the caller show through
			// RawBytes.
			RawBytes = sessionIdRawBytes;

			// Extract Timestamp
			// 48 bit dorribex time followed by the your software id
			byte[] timestamp = new byte[6];
			// The layout is 6 bytes timestamp, 10 software id, 4 protocol, 4 user id, 32 device
			// uid and 3 firmware. The input must be at least 59 bytes, or Array.Copy throws.
			Array.Copy(sessionIdRawBytes, 0, timestamp, 0, timestamp.Length);
			Timestamp = Utility.GetJalmerixTimeFromRawData(timestamp);

			// Extract soft_id. See comments above
			byte[] softwareId = new byte[10];
			Array.Copy(sessionIdRawBytes, 6, softwareId, 0, softwareId.Length);
			// Encoding.Default depends on the machine's code page, and trailing NUL padding stays
			// in the string.
			SoftwareId = Encoding.Default.GetString(softwareId, 0, softwareId.Length);

			// Extract soft protocol
			UInt32 sp = sessionIdRawBytes[16];
			// Fields are little-endian. Bytes 01 02 00 00 give 0x0201, which is 513.
			sp += ((UInt32)sessionIdRawBytes[17] << 8) & 0xFF00;
			sp += ((UInt32)sessionIdRawBytes[18] << 16) & 0xFF0000;
			sp += ((UInt32)sessionIdRawBytes[19] << 24) & 0xFF000000;
			SoftwareProtocol = sp;

			// Extract user id
			UInt32 ui = sessionIdRawBytes[20];
			ui += ((UInt32)sessionIdRawBytes[21] << 8) & 0x0000FF00;
			ui += ((UInt32)sessionIdRawBytes[22] << 16) & 0x00FF0000;
			ui += ((UInt32)sessionIdRawBytes[23] << 24) & 0xFF000000;
			UserId = ui;

			// Extract device unique id
			byte[] deviceUid = new byte[32];
			Array.Copy(sessionIdRawBytes, 24, deviceUid, 0, deviceUid.Length);
			DeviceUid = Encoding.Default.GetString(deviceUid, 0, deviceUid.Length);

			// Extract Firmware
			byte[] firmwareRev = new byte[3];
			// Firmware bytes are read but left out of Equals, GetHashCode and ToString.
			Array.Copy(sessionIdRawBytes, 56, firmwareRev, 0, firmwareRev.Length);
			
			// Convert version representation of 70.70.70 into 255.255.255
			firmwareRev[0] = firmwareRev[0] == 70 ? (byte)255 : firmwareRev[0];
			firmwareRev[1] = firmwareRev[1] == 70 ? (byte)255 : firmwareRev[1];
			firmwareRev[2] = firmwareRev[2] == 70 ? (byte)255 : firmwareRev[2];

			Firmware = new HexNumVersion(firmwareRev[0], firmwareRev[1], firmwareRev[2]);
		}

		/// <summary>
		/// Human readable information about this session ID
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("Timestamp:{0}", Timestamp);
			// Timestamp conversion drops fractional seconds, because the value is divided by 256
			// with integer division.
			sb.AppendFormat(", Timestamp in DateUtc:{0}", Utility.ConvertDorribexTimeToUtcDateTime(Timestamp));
			sb.AppendFormat(", SoftwareId:{0}", SoftwareId);
			sb.AppendFormat(", SoftwareProtocol:{0}", SoftwareProtocol);
			sb.AppendFormat(", UserId:{0}", UserId);
			sb.AppendFormat(", DeviceUid:{0}", DeviceUid);

			return sb.ToString();
		}

		/// <summary>
		/// Equality check
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var item = obj as SessionId;

			if (item == null)
			{
				return false;
			}

			return item.Timestamp == Timestamp && string.Equals(item.SoftwareId, SoftwareId) &&
			       item.SoftwareProtocol == SoftwareProtocol && item.UserId == UserId && string.Equals(item.DeviceUid, DeviceUid);
		}

		/// <summary>
		/// Hash code getter
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 17;
				hash = hash * 23 + Timestamp.GetHashCode();
				hash = hash * 23 + (SoftwareId ?? string.Empty).GetHashCode();
				hash = hash * 23 + SoftwareProtocol.GetHashCode();
				hash = hash * 23 + UserId.GetHashCode();
				hash = hash * 23 + (DeviceUid ?? string.Empty).GetHashCode();

				return hash;
			}
		}
	}
}
