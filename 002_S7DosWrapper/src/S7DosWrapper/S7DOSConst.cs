/*
 * Declares the constants, enums and native memory layouts that the wrapper calls exchange with the
 * native S7 libraries. Each struct uses sequential layout, so its fields are placed in native
 * memory in declaration order. The IP, DHCP, DNS, SetIeParams, GetIeParams-response and
 * SetNameOfStation blocks add Pack = 1 and carry no alignment padding; the other structs keep
 * default alignment and may pad. Inlined arrays are declared with ByValArray, and their SizeConst
 * values, several taken from S7DosConst, fix the byte size of each block.
 */
using System.Runtime.InteropServices;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
    /// <summary>
    /// The wrapper methods in S7DosFuncs return plain Int32, so comparing their results with these
    /// values needs a cast.
    /// </summary>
    public enum S7DosError
    {
        SUCCESS = 0,
        FAIL = 1,
    }

    public static class S7DosConst
    {
        /// <summary>
        /// Typed UInt16 like TARGET_OBJ.db_obj_typ, so it can be assigned to that field without a
        /// cast.
        /// </summary>
        public const UInt16 S7DOS_DB_OBJ_TYPE = 7;
        public const UInt32 TSAP_PARAM = 513;

        /// <summary>
        /// Used as SizeConst for the MACAddress array in each request block below, so each of those
        /// arrays must hold six bytes when it is marshaled.
        /// </summary>
        public const int MAC_ADDR_LEN = 6;
        public const int DTOSDATA_LENGTH = 4;
        public const int MAX_SIZE_OF_DB_INFO_BLK = 136;

        public const int MAX_PATH = 260;
        /// <summary>
        /// SizeConst for FilterData, HostName and StationName, so each of those arrays always takes
        /// 255 bytes in native memory. 255 is also the largest value the separate length byte
        /// beside each array can hold.
        /// </summary>
        public const int MAX_STRING_LENGTH = 255;
        /// <summary>
        /// Length of the Node array in S7IE_RES_Identify, which makes that response block 2 + 2048
        /// × 297 = 608258 bytes.
        /// </summary>
        public const int MAX_DEVICE_NUM = 2048;
        public const int MAX_BUFFER_LENGTH = 200;
        public const int EMPTY_FILTER_REQ_BUFFER_SIZE = 8;


        public const string PGSP_TCPIP = "MSTCP";
        public const string PGSP_TCPIP_NT_NAME = "TCPIP";
        public const string PGSP_AUTO_NT_NAME = "Auto";
        public const string PGSP_ISO = "SNTIE";

        public const string PGSP_DEVICE_ID_LINK = "DeviceID";
        public const string PGSP_HARDWARE_ID_LINK = "HardwareID";
        public const string PGSP_NET_TYPE_LINK = "CP_TYPE";

        public const string PGSP_NET_TYPE_SEPERATORS = " |";
    }

    public static class S7DosStruct
    {
        /// <summary>
        /// The size of this struct depends on bitness because wUserID is an IntPtr. In a 32-bit
        /// process it is 4+4+4+4 = 16 bytes; in a 64-bit process it is 4+4+8+4 = 20 bytes, padded
        /// to 24. Take Marshal.SizeOf at run time rather than hard-coding either value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DYNMOD
        {
            public uint dynmod_flag;
            public Int32 uMsg;
            public IntPtr wUserID;
            public Int32 timeout;
        }

        /// <summary>
        /// The two pointer fields are raw addresses, so whatever they point at must be allocated by
        /// the caller and stay alive until the native call returns. Padding after the ushort aligns
        /// the pointers, giving 12 bytes on x86 and 24 bytes on x64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TARGET_OBJ
        {
            public ushort db_obj_typ;
            public IntPtr device_str;
            public IntPtr address_ex_ptr;
        };

        /// <summary>
        /// A UInt16 plus a Byte is three bytes of data, which default alignment pads to 4 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INFO_PLC
        {
            public UInt16 max_pdu_size;
            public Byte legitimation_state;
        };

        /// <summary>
        /// Holds only an INFO_PLC, so a managed DB_INFO_BLK marshals to 4 bytes. S7db_open receives
        /// it by ref, with info_blk_len passed as a separate argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DB_INFO_BLK
        {
            public INFO_PLC plc;
        };


        /// <summary>
        /// Default alignment inserts two padding bytes after mem_typ, so log_cap starts at offset
        /// 4. With res running to offset 23, the block is 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BEREICH_KENN_DAT
        {
            public Byte modul;
            public Byte mem_typ;
            public UInt32 log_cap;
            public UInt32 sect_cap;
            public UInt16 sect_anz;
            public Byte leer_dat;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public Byte[] res;
        };

        /// <summary>
        /// The 4-byte INFO_PLC comes first and the byte and UInt16 fields follow it. One padding
        /// byte after Instance_and_Reason_Code puts Additional_Detail at offset 20, for 22 bytes in
        /// all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INFO_DPT
        {
            public INFO_PLC info_plc;

            public Byte station_type;
            public Byte flags;
            public UInt16 dpt_poll_timeout;
            public UInt16 dpt_features_supported;
            public UInt16 dpt_profile_features;
            public UInt16 dpt_profile_ident_nr;
            public Byte Error_Decode;
            public Byte Error_Code_1;
            public Byte Error_Code_2;
            public Byte Subnet;
            public Byte Instance_and_Reason_Code;
            public UInt16 Additional_Detail;
        }

        /// <summary>
        /// The offsets are: mlfb 0–15, appl_ken 16–23, checksum 24, grenze 28, the three single
        /// bytes at 32–34 and res at 35–39. Four 24-byte BEREICH_KENN_DAT entries then start at 40,
        /// so the block totals 136 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INFO_EPR
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] mlfb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] appl_ken;
            public UInt32 checksum;
            public UInt32 grenze;
            public Byte hw_ausg;
            public Byte anz_bereich;
            public Byte appl_ken_adr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public Byte[] res;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public BEREICH_KENN_DAT[] ber_kdat;
        }
        /// <summary>
        /// Every field is a byte or a byte array, so there is no padding. Each node is
        /// 6+1+1+20+1+1+255+1+1+4+4+1+1 = 297 bytes, and TypeOfStation, NameOfStation and the other
        /// arrays must hold their SizeConst lengths to marshal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CD7NODESTRUCT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public Byte[] MacAddress;
            public Byte LengthType;
            public Byte Flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public Byte[] TypeOfStation;
            public Byte LengthName;
            public Byte reserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public Byte[] NameOfStation;
            public Byte Interfaces;
            public Byte DetailedTypeOfStation;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] DetailedTypeOfStationData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] IPAdress;
            public Byte Role;
            public Byte NodeInfo;
        }

        //Request parameter block for function s7ie_Identify
        [StructLayout(LayoutKind.Sequential)]
        public struct S7IE_REQ_Identify
        {
            /// <summary>
            /// Every field is a byte, so the block has no padding: 1+1+6+1+1+1+1+255 = 267 bytes.
            /// CountOfFilters sits at offset 8 and FilterData starts at offset 12.
            /// </summary>
            public Byte LengthOfMACAddress;

            public Byte reserved_1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAC_ADDR_LEN)]
            public Byte[] MACAddress;

            public Byte CountOfFilters;

            public Byte reserved_2;

            public Byte LengthOfFilterData;

            /// <summary>
            /// IDENTIFY_FILTER_TYPE is int-based, so its values need an explicit cast to fit this
            /// byte.
            /// </summary>
            public Byte TypeOfFilter;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAX_STRING_LENGTH)]
            public Byte[] FilterData;
        }

        //Response parameter block for function s7ie_Identify.
        [StructLayout(LayoutKind.Sequential)]
        public struct S7IE_RES_Identify
        {
            public UInt16 CountOfNodes;
            /// <summary>
            /// The node array follows the count at offset 2, because a byte-only node needs no
            /// alignment. Marshal.SizeOf therefore gives 2 + 2048 × 297 = 608258 bytes, and
            /// marshaling this array needs all 2048 elements to be present.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAX_DEVICE_NUM)]
            public CD7NODESTRUCT[] Node;
        }

        //Request parameter block for function s7ie_SetNetworkParam.

        [StructLayout(LayoutKind.Sequential)]
        public struct S7IE_REQ_SetNetworkParam
        {
            /// <summary>
            /// Six single-byte fields, so the block is 6 bytes with no padding.
            /// </summary>
            public Byte MaxRepeat;
            public Byte reserved_1;
            public Byte Timeout;
            public Byte reserved_2;
            public Byte DiscoverTime;
            public Byte reserved_3;
        }

        //IP paramters.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IPSTRUCT
        {
            /// <summary>
            /// A bool field marshals by default as a 4-byte Win32 BOOL. With Pack = 1 this struct
            /// is therefore 4+4+4+4 = 16 bytes.
            /// </summary>
            public bool IpActive;
            public UInt32 LocalIpAddress;
            public UInt32 LocalSubnetMask;
            public UInt32 LocalDefaultRouter;
        }

        //DHCP paramters.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DHCPSTRUCT
        {
            /// <summary>
            /// The 4-byte BOOL, four UInt32 fields, two option bytes and 250 option-value bytes
            /// total 4+16+2+250 = 272 bytes.
            /// </summary>
            public bool DhcpActive;
            public UInt32 ServerIpAddress;
            public UInt32 LocalSubnetMask;
            public UInt32 LocalDefaultRouter;
            public UInt32 NextDHCPDatasetID;
            public Byte optioncode1;
            public Byte optionlength1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 250)]
            public Byte[] optionvalue1;
        };

        //DNS paramters.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DNSSTRUCT
        {
            /// <summary>
            /// The 4-byte BOOL, three UInt32 fields, one length byte and 255 name bytes also total
            /// 272 bytes.
            /// </summary>
            public bool DnsActive;
            public UInt32 ServerIpAddress;
            public UInt32 LocalSubnetMask;
            public UInt32 LocalDefaultRouter;
            public Byte LenghtHostName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAX_STRING_LENGTH)]
            public Byte[] HostName;
        };

        //Request parameter block for function s7ie_SetIeParam.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct S7IE_REQ_SetIeParams
        {
            /// <summary>
            /// With Pack = 1 the fields sit back to back. A 10-byte header is followed by each
            /// UInt16 length and its struct (2+16, 2+272, 2+272), for 576 bytes. Nothing here fills
            /// the LengthOf fields; the caller sets each one.
            /// </summary>
            public Byte LengthOfMACAddress;
            public Byte reserved_1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAC_ADDR_LEN)]
            public Byte[] MACAddress;

            public Byte CD7Protocol;
            public Byte RemanetStorage;
            public UInt16 LengthOfIpStruct;
            public IPSTRUCT IpStruct;
            public UInt16 LengthOfDhcpStruct;
            public DHCPSTRUCT DhcpStruct;
            public UInt16 LengthOfDnsStruct;
            public DNSSTRUCT DnsStruct;
        }

        //Request parameter block for function s7ie_GetIeParams.
        [StructLayout(LayoutKind.Sequential)]
        public struct S7IE_REQ_GetIeParams
        {
            /// <summary>
            /// There is no Pack setting, but every field is a byte, so the block is 10 bytes with
            /// no padding.
            /// </summary>
            public Byte LengthOfMACAddress;

            public Byte reserved_1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAC_ADDR_LEN)]
            public Byte[] MACAddress;

            public Byte CD7Protocol;
            public Byte reserved_2;
        };

        //Response parameter block for function s7ie_GetIeParams.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct S7IE_RES_GetIeParams
        {
            /// <summary>
            /// The same trailing layout as S7IE_REQ_SetIeParams without its 10-byte header:
            /// 18+274+274 = 566 bytes.
            /// </summary>
            public UInt16 LengthOfIpStruct;
            public IPSTRUCT IpStruct;
            public UInt16 LengthOfDhcpStruct;
            public DHCPSTRUCT DhcpStruct;
            public UInt16 LengthOfDnsStruct;
            public DNSSTRUCT DnsStruct;
        };

        //Request parameter block for function s7ie_ShowLocation.
        [StructLayout(LayoutKind.Sequential)]
        public struct S7IE_REQ_ShowLocation
        {
            /// <summary>
            /// Ten bytes: the same header as the GetIeParams request, with Modifier in the last
            /// byte.
            /// </summary>
            public Byte LengthOfMACAddress;
            public Byte reserved_1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAC_ADDR_LEN)]
            public Byte[] MACAddress;

            public Byte CD7Protocol;
            public Byte Modifier;
        }

        //Request parameter block for function s7ie_SetNameOfStation.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct S7IE_REQ_SetNameOfStation
        {
            /// <summary>
            /// A 10-byte header, then LengthOfStationName and reserved_2, then the 255 name bytes
            /// from offset 12, for 267 bytes in all.
            /// </summary>
            public Byte LengthOfMACAddress;
            public Byte reserved_1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAC_ADDR_LEN)]
            public Byte[] MACAddress;

            public Byte CD7Protocol;
            public Byte RemanetStorage;
            public Byte LengthOfStationName;
            public Byte reserved_2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = S7DosConst.MAX_STRING_LENGTH)]
            public Byte[] StationName;
        }
    }

    /// <summary>
    /// Values 1, 2 and 4 occupy distinct bits.
    /// </summary>
    public enum IDENTIFY_FILTER_TYPE
    {
        S7OPST_FILTER_TYPE_OF_STATION = 0x01,

        S7OPST_FILTER_NAME_OF_STATION = 0x02,

        S7OPST_FILTER_DETAILED_TYPE_OF_STATION = 0x04
    }

    /// <summary>
    /// Each member is a single bit, so members combine with bitwise OR. For example, 0x02 | 0x04 =
    /// 0x06 sets IPADDR_VALID and IPADDR_VIA_DHCP together, and HasFlag tests each one.
    /// </summary>
    [Flags]
    public enum S7OPST_NODE_INFO
    {
        //First CD7 frame is old
        CD7_OLD = 0x01,

        // At least there is a valid IP address
        IPADDR_VALID = 0x02,

        // The IP address is obtained via DHCP
        IPADDR_VIA_DHCP = 0x04,

        // The IP address collision with an other node in the network
        IPADDR_COLLISION = 0x08
    }

    public enum NETWORK_TYPE
    {
        /// <summary>
        /// NONE is -1, which lies outside the 0x00–0x0A range that the other members use.
        /// </summary>
        NONE = -1,

        MODEUNDEFINED = 0x00,

        MODESERIAL = 0x01,

        MODEMPI = 0x02,

        MODEETHERNET = 0x03,

        MODEUSB = 0x04,

        MODEHTTP = 0x05,

        MODEFILE = 0x06,

        MODEUSBSERIAL = 0x07,

        MODESERIALPPI = 0x08,

        MODES7ETHERNET = 0x09,

        MODEUSBSTICK = 0x0A
    }

    public enum S7OPST_NODE_ROLE
    {
        IO_DEVICE = 0x01,

        IO_CONTROLLER = 0x02,

        IO_MULTIDEVICE = 0x03,

        IO_SUPERVISOR = 0x04
    }
}
