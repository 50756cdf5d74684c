using System;

namespace spv40_renrelor
{
    /// <summary>
    /// Standard CRC-32 (reflected polynomial 0xEDB88320, start and final xor 0xFFFFFFFF), used for
    /// the head and content CRCs of message frames and the check_sum of a bin_file.
    /// </summary>
    class crc32
    {
        public static UInt32 crc_calcu(Byte[] datas)
        {
            UInt32 crc = 0xFFFFFFFF;
            foreach (Byte value in datas)
            {
                crc ^= value;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
