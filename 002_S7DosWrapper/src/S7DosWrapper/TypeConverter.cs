/*
 * Turns a struct into a filled unmanaged block, and a dash-separated hex MAC string into bytes.
 */
using System.Runtime.InteropServices;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
    public static class TypeConverter
    {
        public static IntPtr StructToIntPtr<T>(T req, int size = 0) where T : struct
        {
            size = size == 0 ? Marshal.SizeOf(req) : size;
            // The caller owns this HGlobal block and must release it with Marshal.FreeHGlobal.
            var ptr = Marshal.AllocHGlobal(size);
            // false, because the new block holds no earlier structure to destroy.
            Marshal.StructureToPtr(req, ptr, false);
            return ptr;
        }

        public static byte[] MacAddressStrToBytes(string macAddressStr)
        {
            // str (e.g. "0-1b-1b-40-7c-20") to bytes[6]
            var bytesStrArray = macAddressStr.Split('-');
            var macBytes = new byte[bytesStrArray.Length];
            for (int i = 0; i < bytesStrArray.Length; i++)
            {
                macBytes[i] = byte.Parse(bytesStrArray[i], System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return macBytes;
        }
    }
}
