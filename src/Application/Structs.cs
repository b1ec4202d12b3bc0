/*
 * Structs packed to one byte, so their marshalled fields follow one another with no padding.
 */
using System.Runtime.InteropServices;
using cyvora.Utilities;

namespace cyvora 
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BootloaderVersionBlock
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
        public string timestamp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HandrecognitionBlock
    {
        /// <summary>
        /// Marshalled as 2 length bytes, six 4-byte floats, 16 backup bytes and a 2-byte crc, 44
        /// bytes in all.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] length;
        public float value1_mean;
        public float value1_stddev;
        public float value2_mean;
        public float value2_stddev;
        public float value3_mean;
        public float value3_stddev;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] backup;

        public ushort crc;
    }

}
