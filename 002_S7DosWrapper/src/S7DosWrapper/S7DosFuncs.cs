/*
 * Exposes the native s7db_* and s7ie_* entry points and two LogDevice string queries to managed
 * code. Each one sits behind a public method that chooses between a 32-bit and a 64-bit import of
 * the same entry point. Each import pair names a different DLL file, and the choice is made on
 * every call from Environment.Is64BitProcess, so calls through these methods only load the library
 * that matches the process bitness. The handle that S7db_open writes through its ref parameter is
 * passed by value to the s7ie_* calls and then to S7db_close, so those calls belong between an
 * open and a close.
 */
using System.Runtime.InteropServices;
using static Siemens.Welrator.Hmi.Utah.S7DosWrapper.S7DosStruct;
using static Siemens.Welrator.Hmi.Utah.S7DosWrapper.TypeConverter;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
    public static class S7DosFuncs
    {
        #region dll functions

        /// <summary>
        /// The 32-bit import. The 64-bit import below differs only in the DLL file name, and the
        /// same pairing holds for every import in this region.
        /// </summary>
        [DllImport("s7otbxdx.dll", EntryPoint = "s7db_open", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7db_open_x86(
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                UInt16 openmode,
                ref TARGET_OBJ db_name_ptr,
                ref IntPtr hs7dos_ptr,
                ref DB_INFO_BLK db_info_blk,
                UInt16 info_blk_len
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7db_open", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7db_open_x64(
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                UInt16 openmode,
                ref TARGET_OBJ db_name_ptr,
                ref IntPtr hs7dos_ptr,
                ref DB_INFO_BLK db_info_blk,
                UInt16 info_blk_len
                );

        /// <summary>
        /// Both buffers are raw IntPtr values rather than ref structs. The caller allocates them,
        /// for example with TypeConverter.StructToIntPtr, and frees them after the call;
        /// req_buf_len and res_buf_len pass their byte counts alongside.
        /// </summary>
        [DllImport("s7otbxdx.dll", EntryPoint = "s7ie_Identify", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_Identify_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                IntPtr req_buf_ptr,
                UInt32 req_buf_len,
                [Out] IntPtr res_buf_ptr,
                UInt32 res_buf_len,
                ref UInt32 res_bytes_ptr
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7ie_Identify", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern Int32 S7ie_Identify_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                IntPtr req_buf_ptr,
                UInt32 req_buf_len,
                [Out] IntPtr res_buf_ptr,
                UInt32 res_buf_len,
                ref UInt32 res_bytes_ptr
                );

        [DllImport("s7otbxdx.dll", EntryPoint = "s7ie_SetNetworkParam", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_SetNetworkParam_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetNetworkParam req_buf_ptr,
                Int32 req_buf_len
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7ie_SetNetworkParam", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_SetNetworkParam_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetNetworkParam req_buf_ptr,
                Int32 req_buf_len
                );

        /// <summary>
        /// These two imports set no CallingConvention, so they use the DllImport default,
        /// CallingConvention.Winapi. The response block is passed by ref, so the marshaler copies
        /// it back into the caller's struct after the call.
        /// </summary>
        [DllImport("s7otbxdx.dll", EntryPoint = "s7ie_GetIeParam", CharSet = CharSet.Ansi  )]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_GetIeParam_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_GetIeParams req_buf_ptr,
                Int32 req_buf_len,
                ref S7IE_RES_GetIeParams res_buf_ptr,
                Int32 res_buf_len,
                ref Int32 res_bytes_ptr
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7ie_GetIeParam", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_GetIeParam_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_GetIeParams req_buf_ptr,
                Int32 req_buf_len,
                ref S7IE_RES_GetIeParams res_buf_ptr,
                Int32 res_buf_len,
                ref Int32 res_bytes_ptr
                );

        [DllImport("s7otbxdx.dll", EntryPoint = "s7db_close", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7db_close_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7db_close", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7db_close_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr
                );

        [DllImport("s7otbxdx.dll", EntryPoint = "s7ie_ShowLocation", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_ShowLocation_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_ShowLocation req_buf_ptr,
                Int32 req_buf_len
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7ie_ShowLocation", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_ShowLocation_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_ShowLocation req_buf_ptr,
                Int32 req_buf_len
                );

        [DllImport("s7otbxdx.dll", EntryPoint = "s7ie_SetIeParam", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_SetIeParam_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetIeParams req_buf_ptr,
                Int32 req_buf_len
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7ie_SetIeParam", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_SetIeParam_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetIeParams req_buf_ptr,
                Int32 req_buf_len
                );

        [DllImport("s7otbxdx.dll", EntryPoint = "s7ie_SetNameOfStation", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_SetNameOfStation_x86(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetNameOfStation req_buf_ptr,
                Int32 req_buf_len
                );
        [DllImport("s7otbxdx64.dll", EntryPoint = "s7ie_SetNameOfStation", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 S7ie_SetNameOfStation_x64(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetNameOfStation req_buf_ptr,
                Int32 req_buf_len
                );

        #region test dll value getting
        /// <summary>
        /// The 32-bit import marshals both strings as ANSI (LPStr), while the 64-bit import uses
        /// LPWStr. The two libraries therefore differ in character width as well as bitness, and
        /// these explicit MarshalAs settings override CharSet.Ansi. These imports use Cdecl, unlike
        /// the s7 imports.
        /// </summary>
        [DllImport("s7epaapi.dll", EntryPoint = "LogDeviceGetEnum", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 LogDeviceGetEnum_x86(
        [MarshalAs(UnmanagedType.LPStr)] string lpszNetTypeName, [In] Int32 iValue,
        [Out, MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder lpszLogDeviceName, ref Int32 cbLogDeviceName
        );
        [DllImport("s7epaapi64x.dll", EntryPoint = "LogDeviceGetEnum", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern Int32 LogDeviceGetEnum_x64(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpszNetTypeName, [In] Int32 iValue,
            [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder lpszLogDeviceName, ref Int32 cbLogDeviceName
            );

        /// <summary>
        /// The LogDeviceGetValue imports follow the same ANSI-versus-wide split as
        /// LogDeviceGetEnum. Neither has an access modifier, so both are private.
        /// </summary>
        [DllImport("s7epaapi.dll", EntryPoint = "LogDeviceGetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern Int32 LogDeviceGetValue_x86([In, MarshalAs(UnmanagedType.LPStr)] string lpszLogDeviceName, [In, MarshalAs(UnmanagedType.LPStr)] string lpszParameterName,
            [Out, MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder lpszValue, ref Int32 cbValue);

        [DllImport("s7epaapi64x.dll", EntryPoint = "LogDeviceGetValue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern Int32 LogDeviceGetValue_x64([In, MarshalAs(UnmanagedType.LPWStr)] string lpszLogDeviceName, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszParameterName,
            [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder lpszValue, ref Int32 cbValue);
        #endregion
        #endregion dll functions

        #region c# function names

        /// <summary>
        /// hs7dos_ptr is passed by ref so the handle produced by the native open lands in the
        /// caller's variable; the other methods take that handle by value. db_info_blk is also by
        /// ref, and info_blk_len is a separate value; a managed DB_INFO_BLK marshals to 4 bytes.
        /// </summary>
        public static Int32 S7db_open(
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                UInt16 openmode,
                ref TARGET_OBJ db_name_ptr,
                ref IntPtr hs7dos_ptr,
                ref DB_INFO_BLK db_info_blk,
                UInt16 info_blk_len)
        {
            // The bitness check runs on every call. P/Invoke binds an import on its first call, so
            // the DLL for the other bitness is never loaded through this method and need not be
            // present.
            if (Environment.Is64BitProcess)
            {
                return S7db_open_x64(hWnd, dynmod_ptr, openmode, ref db_name_ptr, ref hs7dos_ptr, ref db_info_blk, info_blk_len);
            }
            else
            {
                return S7db_open_x86(hWnd, dynmod_ptr, openmode, ref db_name_ptr, ref hs7dos_ptr, ref db_info_blk, info_blk_len);
            }
        }

        /// <summary>
        /// The pointers pass straight through to the import. res_buf_len must match the allocation
        /// behind res_buf_ptr, which is 608258 bytes for a full S7IE_RES_Identify. res_bytes_ptr is
        /// by ref so a count can come back in it.
        /// </summary>
        public static Int32 S7ie_Identify(
                IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                IntPtr req_buf_ptr,
                uint req_buf_len,
                IntPtr res_buf_ptr,
                UInt32 res_buf_len,
                ref UInt32 res_bytes_ptr)
        {
            if (Environment.Is64BitProcess)
            {
                return S7ie_Identify_x64(hs7dos, hWnd, dynmod_ptr, flags, req_buf_ptr, req_buf_len, res_buf_ptr, res_buf_len, ref res_bytes_ptr);
            }
            else
            {
                return S7ie_Identify_x86(hs7dos, hWnd, dynmod_ptr, flags, req_buf_ptr, req_buf_len, res_buf_ptr, res_buf_len, ref res_bytes_ptr);
            }
        }

        #region test dll value getting
        /// <summary>
        /// cbLogDeviceName sets the buffer capacity, and it comes back through ref holding whatever
        /// the native call left there.
        /// </summary>
        public static Int32 LogDeviceGetEnum(string netTypeName, Int32 iValue, out string logDeviceName, ref Int32 cbLogDeviceName)
        {
            // The extra char makes cbLogDeviceName = 0 give capacity 1 and -1 give capacity 0. Any
            // value below -1 makes this constructor throw ArgumentOutOfRangeException before the
            // native call is made.
            var strBuilder = new System.Text.StringBuilder(cbLogDeviceName + 1);

            try
            {
                if (Environment.Is64BitProcess)
                {
                    return LogDeviceGetEnum_x64(netTypeName, iValue, strBuilder, ref cbLogDeviceName);
                }
                else
                {
                    return LogDeviceGetEnum_x86(netTypeName, iValue, strBuilder, ref cbLogDeviceName);
                }
            }
            finally
            {
                // Assigning the out string in finally covers every path, so the returns inside try
                // satisfy definite assignment. If the native call throws, for example with
                // DllNotFoundException, this still runs before the exception propagates.
                logDeviceName = strBuilder.ToString();
            }
        }

        /// <summary>
        /// Uses the same buffer pattern as LogDeviceGetEnum: capacity cbValue + 1, cbValue
        /// round-tripping through ref, and szValue read from the builder in finally.
        /// </summary>
        public static Int32 LogDeviceGetValue(string lpszLogDeviceName, string lpszParameterName, out string szValue, ref Int32 cbValue)
        {
            var strBuilder = new System.Text.StringBuilder(cbValue + 1);

            try
            {
                if (Environment.Is64BitProcess)
                {
                    return LogDeviceGetValue_x64(lpszLogDeviceName, lpszParameterName, strBuilder, ref cbValue);
                }
                else
                {
                    return LogDeviceGetValue_x86(lpszLogDeviceName, lpszParameterName, strBuilder, ref cbValue);
                }
            }
            finally
            {
                szValue = strBuilder.ToString();
            }
        }

        #endregion test dll value getting

        /// <summary>
        /// The request length is passed separately from the struct; S7IE_REQ_SetNetworkParam
        /// marshals to 6 bytes.
        /// </summary>
        public static Int32 S7ie_SetNetworkParam(IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_SetNetworkParam req_buf_ptr,
                Int32 req_buf_len)
        {
            if (Environment.Is64BitProcess)
            {
                return S7ie_SetNetworkParam_x64(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
            else
            {
                return S7ie_SetNetworkParam_x86(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
        }

        /// <summary>
        /// The request marshals to 10 bytes and the response to 566 bytes, and both are passed by
        /// ref. res_bytes_ptr is also by ref so a byte count can come back in it.
        /// </summary>
        public static Int32 S7ie_GetIeParam(IntPtr hs7dos,
                IntPtr hWnd,
                IntPtr dynmod_ptr,
                Int32 flags,
                ref S7IE_REQ_GetIeParams req_buf_ptr,
                Int32 req_buf_len,
                ref S7IE_RES_GetIeParams res_buf_ptr,
                Int32 res_buf_len,
                ref Int32 res_bytes_ptr)
        {
            if (Environment.Is64BitProcess)
            {
                return S7ie_GetIeParam_x64(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len, ref res_buf_ptr, res_buf_len, ref res_bytes_ptr);
            }
            else
            {
                return S7ie_GetIeParam_x86(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len, ref res_buf_ptr, res_buf_len, ref res_bytes_ptr);
            }
        }

        /// <summary>
        /// Ends the sequence started by S7db_open, taking that handle together with hWnd and
        /// dynmod_ptr by value.
        /// </summary>
        public static Int32 S7db_close(IntPtr hs7dos, IntPtr hWnd, IntPtr dynmod_ptr)
        {
            if (Environment.Is64BitProcess)
            {
                return S7db_close_x64(hs7dos, hWnd, dynmod_ptr);
            }
            else
            {
                return S7db_close_x86(hs7dos, hWnd, dynmod_ptr);
            }
        }

        /// <summary>
        /// The 10-byte S7IE_REQ_ShowLocation request is passed by ref, with its length as a
        /// separate argument.
        /// </summary>
        public static Int32 S7ie_ShowLocation(IntPtr hs7dos, IntPtr hWnd, IntPtr dynmod_ptr, Int32 flags, ref S7IE_REQ_ShowLocation req_buf_ptr, Int32 req_buf_len)
        {
            if (Environment.Is64BitProcess)
            {
                return S7ie_ShowLocation_x64(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
            else
            {
                return S7ie_ShowLocation_x86(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
        }

        /// <summary>
        /// The request marshals to 576 bytes with Pack = 1. Because the struct is copied into
        /// native memory for the call, its MAC, DHCP option and DNS host-name arrays must already
        /// hold their SizeConst lengths.
        /// </summary>
        public static Int32 S7ie_SetIeParam(IntPtr hs7dos, IntPtr hWnd, IntPtr dynmod_ptr, Int32 flags, ref S7IE_REQ_SetIeParams req_buf_ptr, Int32 req_buf_len)
        {
            if (Environment.Is64BitProcess)
            {
                return S7ie_SetIeParam_x64(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
            else
            {
                return S7ie_SetIeParam_x86(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
        }

        /// <summary>
        /// The request is 267 bytes. StationName always marshals all 255 bytes, and
        /// LengthOfStationName is a separate byte that the caller fills.
        /// </summary>
        public static Int32 S7ie_SetNameOfStation(IntPtr hs7dos, IntPtr hWnd, IntPtr dynmod_ptr, Int32 flags, ref S7IE_REQ_SetNameOfStation req_buf_ptr, Int32 req_buf_len)
        {
            if (Environment.Is64BitProcess)
            {
                return S7ie_SetNameOfStation_x64(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
            else
            {
                return S7ie_SetNameOfStation_x86(hs7dos, hWnd, dynmod_ptr, flags, ref req_buf_ptr, req_buf_len);
            }
        }

        #endregion c# function names
    }
}
