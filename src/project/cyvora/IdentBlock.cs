/*
 * Maps an identification block byte for byte through marshalling. With Pack = 1 there is no
 * padding, so the fields take 2+13+1+6+2+1+1+2 = 28 bytes.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace cyvora
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IdentBlock
    {
        /// <summary>
        /// SizeConst sets the marshalled array length. Fewer source bytes would leave the struct
        /// incomplete.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
	     public byte[] length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public byte[] serial;
        public byte license;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] BT_MAC;
        public UInt16 fw_version;
        public byte update_runnumber;
        public byte backup;
        public UInt16 crc;

        public string Serialnumber
        {
            get
            {
                // The first 6 serial bytes are read as ASCII. The next 7 become 14 uppercase hex
                // digits with the dashes removed, so bytes 0A,1B give "0A1B". On a default struct
                // serial is null, so this returns null.
                return serial != null ? Encoding.ASCII.GetString(serial, 0, 6) + BitConverter.ToString(serial, 6, 7).Replace("-", "") : null;
            }
        }
    }
}
