namespace SelbeRix.CRC
{
    /// <summary>
    /// 16-bit CRC kept as running state; feed bytes in order, since the result depends on their
    /// sequence.
    /// </summary>
    public class CRC
    {
        // The calcuated CRC
        private ushort crc;
       
        public CRC(ushort init)
        {
            crc = init;
        }
        
        // 
        // * Reset the state of the crc and puts the initial value of init 
        //
        public void CrcInit(ushort init)
        {
            crc = init;
        }
        //
        // * Given a new input crcData, calculate the CRC
        // * It's meant to be called bytewise
        //
        public void CrcInput(byte crcData)
        {
            ushort bits;
            ushort temp;

            // Folds the high byte of the current CRC with the new byte; the mask keeps only 8
            // bits.
            bits = (ushort)((((crc) >> 8) ^ (crcData)) & 0xFF);
            temp = (ushort)(bits     ^ (bits >> 4));
            // The shifts by 12, 5 and 0 apply the polynomial one byte at a time; the ushort cast
            // drops bits above 16.
            crc = (ushort)((((crc) <<  8) ^ (temp << 12) ^ (temp << 5) ^ (temp)));
        }
        //
        // * Given the data, calculate the CRC
        // * Note that this is equivalent to doing an CrcInput for each element.
        //
        public void CrcInputDataArray(byte[] data)
        {
            // A null array throws; an empty one leaves the CRC unchanged.
            for (int i = 0; i < data.Length; i++)
            {
                CrcInput(data[i]);
            }
        }

        //
        // * Get the CRC value
        // * Note that this can be called at anytime between a CrcInit() and a CrcInput
        // * It does not reset the crc
        //
        public ushort GetCrcValue()
        {
            return crc;
        }
    }// CRC
}// namespace CRC
