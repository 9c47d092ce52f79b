/*
 * Mirrors a native partition header for marshaling: a sequential layout with fixed-length inline
 * byte arrays, so field offsets follow C alignment rules.
 */
using System.Runtime.InteropServices;

namespace SelbeRix.Model
{
    [StructLayout(LayoutKind.Sequential)]
    public struct partition_info_t
    {
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 16)]
        public byte[] reserved;  //RESERVED_SET
        public byte part_id;      //PART_ID_SET
        public byte part_type;    //PART_TYPE_SET
        /// <summary>
        /// Aligned to 4 bytes, so it starts at offset 20, after two padding bytes that follow
        /// part_type.
        /// </summary>
        public uint part_size;    //PART_SIZE_SET

        //Extra header:
        public byte data_status;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 3)]
        public byte[] data_rev;
        public uint data_addr;
        public uint data_length;
        public ushort data_full_page;
        public ushort data_last_page;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 16)]
        public byte[] data_e_md5;
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 16)]
        public byte[] data_d_md5;
        /// <summary>
        /// Aligned to 8 bytes, it sits at offset 72, which makes the struct 80 bytes long.
        /// </summary>
        public ulong data_date;
    }// partition_info_t
}// SelbeRix.Model
