/*
 * Plain record of a name, address, size, checksum and data bytes.
 */
using System;

namespace spv40_renrelor
{
    class bin_file
    {
        public string name;
        public UInt32 addr;
        public UInt32 size;
        public UInt32 check_sum;
        public byte[] data;
    }
}
