using System;
using System.Linq;

namespace SelbeRix.Model
{
	/// <summary>
	/// Partition information contains : partition type, where it start and end, length, checksum, etc.
	/// This class is generic for all kinds of partition and cntain information available for all kind of partition.
	/// </summary>
	public class DorribexPartitionInformation
	{
		/// <summary>
		/// Jalmerix partition Information structure
		/// </summary>
		protected partition_info_t _pi = new partition_info_t();

		/// <summary>
		/// Actual raw byte hold by dorribex structure
		/// </summary>
		protected byte[] _rawBytes;

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="data"></param>
		public DorribexPartitionInformation(byte[] data)
		{
			// The input is held by reference. Setters write into it, so the caller's array changes
			// too. At least 68 bytes are needed.
			_rawBytes = data;

			#region partition_info_t
			// reserved[6]
			_pi.reserved = new byte[6];
			Array.Copy(data, 0, _pi.reserved, 0, _pi.reserved.Length);

			// part_id
			_pi.part_id = data[6];

			// part_type
			_pi.part_type = data[7];

			// part_size
			UInt32 partitionSize = data[8];
			partitionSize += ((UInt32)data[9] << 8) & 0xFF00;
			partitionSize += ((UInt32)data[10] << 16) & 0xFF0000;
			partitionSize += ((UInt32)data[11] << 24) & 0xFF000000;
			_pi.part_size = partitionSize;

			// data_status
			_pi.data_status = data[12];

			// data_rev = ".."
			_pi.data_rev = new byte[3];
			Array.Copy(data, 13, _pi.data_rev, 0, _pi.data_rev.Length);

			// data_addr 
			UInt32 dataAddresse = data[16];
			dataAddresse += ((UInt32)data[17] << 8) & 0xFF00;
			dataAddresse += ((UInt32)data[18] << 16) & 0xFF0000;
			dataAddresse += ((UInt32)data[19] << 24) & 0xFF000000;
			_pi.data_addr = dataAddresse;

			// data_length
			UInt32 dataLength = data[20];
			dataLength += ((UInt32)data[21] << 8) & 0xFF00;
			dataLength += ((UInt32)data[22] << 16) & 0xFF0000;
			dataLength += ((UInt32)data[23] << 24) & 0xFF000000;
			_pi.data_length = dataLength;

			// data_full_page
			UInt16 dataFullPage = data[24];
			dataFullPage += (UInt16)((data[25] << 8) & 0xFF00);
			_pi.data_full_page = dataFullPage;

			// data_last_page
			UInt16 dataLastPage = data[26];
			dataLastPage += (UInt16)((data[27] << 8) & 0xFF00);
			_pi.data_last_page = dataLastPage;

			// data_e_md5 " //encoded md5
			_pi.data_e_md5 = new byte[16];
			Array.Copy(data, 28, _pi.data_e_md5, 0, _pi.data_e_md5.Length);

			// data_d_md5" //decoded md5
			_pi.data_d_md5 = new byte[16];
			Array.Copy(data, 44, _pi.data_d_md5, 0, _pi.data_d_md5.Length);

			// data_date = dorribex time
			byte[] timestamp = new byte[8];
			// This field is a full 8-byte timestamp, unlike the 6-byte field in SessionId.
			Array.Copy(data, 60, timestamp, 0, timestamp.Length);
			ulong dorribexTimeStamp = (ulong)timestamp[0] & 0xFFL;
			dorribexTimeStamp += ((ulong)timestamp[1] << 8) & 0xFF00L;
			dorribexTimeStamp += ((ulong)timestamp[2] << 16) & 0xFF0000L;
			dorribexTimeStamp += ((ulong)timestamp[3] << 24) & 0xFF000000L;
			dorribexTimeStamp += ((ulong)timestamp[4] << 32) & 0xFF00000000L;
			dorribexTimeStamp += ((ulong)timestamp[5] << 40) & 0xFF0000000000L;
			dorribexTimeStamp += ((ulong)timestamp[6] << 48) & 0xFF000000000000L;
			dorribexTimeStamp += ((ulong)timestamp[7] << 56) & 0xFF00000000000000L;
			_pi.data_date = dorribexTimeStamp;

			#endregion
		}

		/// <summary>
		/// Patition number
		/// </summary>
		public UInt32 PartitionId
		{
			get { return _pi.part_id; }
		}

		/// <summary>
		/// Partition type in plain text
		/// </summary>
		public string PartitionType
		{
			get
			{
				switch (_pi.part_type)
				{
					case 1:
						return "data";
					case 2:
						return "firmware";
					case 3:
						return "info";
				}
				return "unknown";
			}
		}

		/// <summary>
		/// Partition size in page unit
		/// </summary>
		public UInt32 PartitionSize
		{
			get { return _pi.part_size; }
		}

		/// <summary>
		/// Partition raw bytes
		/// </summary>
		public byte[] Data
		{
			// Data returns a copy, so callers cannot bypass the setters.
			get { return (byte[])_rawBytes.Clone(); }
		}
	}

	/// <summary>
	/// Structure containing partition information
	/// </summary>
	public class DorribexFWPartitionInformation : DorribexPartitionInformation
	{
		public DorribexFWPartitionInformation(byte[] data)
			: base(data)
		{
		}

		/// <summary>
		/// Set to True to confirm proper write
		/// </summary>
		public bool Pending
		{
			// A status of 0 means pending, and any nonzero value means not pending.
			get { return !Convert.ToBoolean(_pi.data_status); }
			set
			{
				_pi.data_status = Convert.ToByte(!value);
				_rawBytes[12] = _pi.data_status;
			}
		}

		/// <summary>
		/// 3 digits (ie: 255.255.255, or ff.ff.ff in hex)
		/// </summary>
		public string DataReveision
		{
			get { return string.Join(".", _pi.data_rev); }
			set
			{
				if (value.Length < 3 || value.Length > 11)
				{
					throw new InvalidOperationException("Invalid DataRevision value");
				}

				// Validate format
				if (value.Length == 3)
				{
					// 3 digit version
					int result;
					// The three-character form means single digits, so "123" is stored as 1 2 3.
					if (int.TryParse(value[0].ToString(), out result) && int.TryParse(value[1].ToString(), out result) && int.TryParse(value[2].ToString(), out result))
					{
						_pi.data_rev[0] = Convert.ToByte(value[0].ToString());
						_pi.data_rev[1] = Convert.ToByte(value[1].ToString());
						_pi.data_rev[2] = Convert.ToByte(value[2].ToString());
					}
					else
					{
						throw new InvalidOperationException("Invalid DataRevision value");
					}
				}
				else
				{
					// 3 numbers version
					string[] versions = value.Split(".".ToCharArray());
					byte result;
					if (versions.Length >= 3 && byte.TryParse(versions[0], out result) && byte.TryParse(versions[1], out result) && byte.TryParse(versions[2], out result))
					{
						_pi.data_rev[0] = Convert.ToByte(versions[0]);
						_pi.data_rev[1] = Convert.ToByte(versions[1]);
						_pi.data_rev[2] = Convert.ToByte(versions[2]);
					}
					else
					{
						throw new InvalidOperationException("Invalid DataRevision value");
					}
				}

				_rawBytes[13] = _pi.data_rev[0];
				_rawBytes[14] = _pi.data_rev[1];
				_rawBytes[15] = _pi.data_rev[2];
			}
		}

		/// <summary>
		/// Data address
		/// </summary>
		public UInt32 DataAddr
		{
			get { return _pi.data_addr; }
			set
			{
				_pi.data_addr = Math.Min(value, UInt32.MaxValue);
				// The value is written little-endian: bytes 16..19 hold the low to high bytes.
				_rawBytes[16] = (byte)((_pi.data_addr << 24) >> 24 & 0xFF);
				_rawBytes[17] = (byte)((_pi.data_addr << 16) >> 24 & 0xFF);
				_rawBytes[18] = (byte)((_pi.data_addr << 8) >> 24 & 0xFF);
				_rawBytes[19] = (byte)((_pi.data_addr) >> 24 & 0xFF);
			}
		}

		/// <summary>
		/// Data Length
		/// </summary>
		public UInt32 DataLength
		{
			get { return _pi.data_length; }
			set
			{
				_pi.data_length = Math.Min(value, UInt32.MaxValue);
				// Setting the length also recomputes the 512-byte page split. For 1300 that is 2
				// full pages and 276 bytes on the last page.
				_pi.data_full_page = (UInt16)(_pi.data_length / 512);
				_pi.data_last_page = (UInt16)(_pi.data_length % 512);

				_rawBytes[20] = (byte)((_pi.data_length << 24) >> 24 & 0xFF);
				_rawBytes[21] = (byte)((_pi.data_length << 16) >> 24 & 0xFF);
				_rawBytes[22] = (byte)((_pi.data_length << 8) >> 24 & 0xFF);
				_rawBytes[23] = (byte)((_pi.data_length) >> 24 & 0xFF);
				// This writes only the low bytes of each 16-bit field, little-endian.
				_rawBytes[24] = (byte)((_pi.data_full_page << 24) >> 24 & 0xFF);
				_rawBytes[25] = (byte)((_pi.data_full_page << 16) >> 24 & 0xFF);
				_rawBytes[26] = (byte)((_pi.data_last_page << 24) >> 24 & 0xFF);
				_rawBytes[27] = (byte)((_pi.data_last_page << 16) >> 24 & 0xFF);
			}
		}

		/// <summary>
		/// Data Full Page
		/// </summary>
		public UInt32 DataFullPage
		{
			get { return _pi.data_full_page; }
		}

		/// <summary>
		/// Data Last Page
		/// </summary>
		public UInt32 DataLastPage
		{
			get { return _pi.data_last_page; }
		}

		/// <summary>
		/// Data Encoded MD5
		/// </summary>
		public String DataEncodedMD5
		{
			get
			{
				return Utility.ByteArrayToString(_pi.data_e_md5);
			}
			set
			{
				// The hex string must give exactly 16 bytes, or the copy overwrites the
				// neighbouring fields.
				_pi.data_e_md5 = Utility.StringToByteArray(value);
				Array.Copy(_pi.data_e_md5, 0, _rawBytes, 28, _pi.data_e_md5.Length);
			}
		}

		/// <summary>
		/// Data Decoded MD5
		/// </summary>
		public String DataDecodedMD5
		{
			get
			{
				return Utility.ByteArrayToString(_pi.data_d_md5);
			}
			set
			{
				_pi.data_d_md5 = Utility.StringToByteArray(value);
				Array.Copy(_pi.data_d_md5, 0, _rawBytes, 44, _pi.data_d_md5.Length);
			}
		}

		/// <summary>
		/// Get/Set data data as UTC time
		/// Get/Set raw data as dorribex time
		/// </summary>
		public DateTime DataDate
		{
			get
			{
				// Return converted value
				return Utility.ConvertDorribexTimeToUtcDateTime(_pi.data_date);
			}
			set
			{
				_pi.data_date = Utility.GetDorribexTimeFromUtcDateTime(value);
				// Little-endian, bytes 60..67 hold the low to high bytes of the timestamp.
				_rawBytes[60] = (byte)((_pi.data_date << 56) >> 56 & 0xFF);
				_rawBytes[61] = (byte)((_pi.data_date << 48) >> 56 & 0xFF);
				_rawBytes[62] = (byte)((_pi.data_date << 40) >> 56 & 0xFF);
				_rawBytes[63] = (byte)((_pi.data_date << 32) >> 56 & 0xFF);
				_rawBytes[64] = (byte)((_pi.data_date << 24) >> 56 & 0xFF);
				_rawBytes[65] = (byte)((_pi.data_date << 16) >> 56 & 0xFF);
				_rawBytes[66] = (byte)((_pi.data_date << 8) >> 56 & 0xFF);
				_rawBytes[67] = (byte)((_pi.data_date) >> 56 & 0xFF);

			}
		}

		/// <summary>
		/// Get page data array
		/// </summary>
		/// <returns></returns>
		public byte[] GetPageData()
		{
			byte[] pageData = new byte[512];
			for (int i = 0; i < pageData.Length; i++)
			{
				pageData[i] = 0x00;
			}
			// The raw header is zero-padded to one 512-byte page. Data longer than 512 bytes
			// throws.
			Array.Copy(Data, pageData, Data.Length);
			return pageData;
		}
	}
}
