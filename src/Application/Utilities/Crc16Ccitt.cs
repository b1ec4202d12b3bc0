/*
 * Computes a table-driven 16-bit CRC. A single instance, created lazily, builds a 256-entry table
 * once, and ComputeChecksum runs the bytes through it starting from 0xFFFF with no final XOR.
 */
namespace cyvora.Utilities
{
    public class Crc16Ccitt
    {
        private const ushort poly = 4129;
        private static Crc16Ccitt singleton = null;
        private ushort[] table = new ushort[256];
        private ushort initialValue = 0xFFFF;

        private Crc16Ccitt()
        {
            ushort temp, data;
            // Each entry is the CRC of one byte placed in the high half: the value is shifted
            // eight times, XORing poly whenever the top bit is set.
            for (var i = 0; i < table.Length; ++i)
            {
                temp = 0;
                data = (ushort)(i << 8);
                for (var j = 0; j < 8; ++j, data <<= 1)
                {
                    if (((temp ^ data) & 0x8000) != 0)
                        temp = (ushort)((temp << 1) ^ poly);
                    else
                        temp <<= 1;
                }
                table[i] = temp;
            }
        }

        public static Crc16Ccitt Instance
        {
            get
            {
                return singleton ?? (singleton = new Crc16Ccitt());
            }
        }

        // Computes CRC for the provided inputBytes.
        public ushort ComputeChecksum(byte[] bytes)
        {
            return ComputeChecksum(bytes, 0, bytes.Length);
        }

        //! Computes the checksum over the inputBytes, starting at start and consisting of number bytes.
        public ushort ComputeChecksum(byte[] bytes, int offset, int length)
        {
            var crc = initialValue;
            for (var i = offset; i < offset + length; ++i)
            {
                // Shifts the running CRC up one byte and XORs in the table entry chosen by its old
                // high byte combined with the next input byte.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xFF & bytes[i]))]);
            }
            return crc;
        }

        //! Returns the checksum in the form of a byte array.
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            var byteArray = new byte[2];
            // High byte first; a CRC appended in this order makes ComputeChecksum over data plus
            // CRC return zero.
            byteArray[0] = (byte)(crc >> 8);
            byteArray[1] = (byte)(0xFF & crc);
            return byteArray;
        }
    }
}
