using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static Siemens.Welrator.Hmi.Utah.S7DosWrapper.S7DosStruct;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper.Tests
{
    public class S7DosFuncsTests
    {
        private const string PLC2 = "0-1b-1b-40-7c-22";
        private static readonly byte[] ALL = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

        private static IntPtr Open()
        {
            var target = new TARGET_OBJ { db_obj_typ = S7DosConst.S7DOS_DB_OBJ_TYPE };
            var info = new DB_INFO_BLK();
            IntPtr handle = IntPtr.Zero;
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7db_open(IntPtr.Zero, IntPtr.Zero, 0, ref target, ref handle, ref info, (ushort)Marshal.SizeOf(info)));
            return handle;
        }

        private static List<CD7NODESTRUCT> Identify(IntPtr handle, byte[] mac)
        {
            var req = new S7IE_REQ_Identify { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = mac, FilterData = new byte[S7DosConst.MAX_STRING_LENGTH] };
            IntPtr reqPtr = TypeConverter.StructToIntPtr(req);
            int resSize = Marshal.SizeOf<S7IE_RES_Identify>();
            IntPtr resPtr = Marshal.AllocHGlobal(resSize);
            try
            {
                uint resBytes = 0;
                Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7ie_Identify(handle, IntPtr.Zero, IntPtr.Zero, 0, reqPtr, S7DosConst.EMPTY_FILTER_REQ_BUFFER_SIZE, resPtr, (uint)resSize, ref resBytes));
                var res = Marshal.PtrToStructure<S7IE_RES_Identify>(resPtr);
                return res.Node.Take(res.CountOfNodes).ToList();
            }
            finally
            {
                Marshal.FreeHGlobal(reqPtr);
                Marshal.FreeHGlobal(resPtr);
            }
        }

        private static string Name(CD7NODESTRUCT node) => Encoding.ASCII.GetString(node.NameOfStation, 0, node.LengthName);

        [Fact]
        public void OpenHandsOutAHandleThatCloseReleases()
        {
            var handle = Open();
            Assert.NotEqual(IntPtr.Zero, handle);
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal((int)S7DosError.FAIL, S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero));
            var network = new S7IE_REQ_SetNetworkParam { MaxRepeat = 3, Timeout = 2, DiscoverTime = 5 };
            Assert.Equal((int)S7DosError.FAIL, S7DosFuncs.S7ie_SetNetworkParam(handle, IntPtr.Zero, IntPtr.Zero, 0, ref network, Marshal.SizeOf(network)));
        }

        [Fact]
        public void IdentifyFindsAllStationsOrTheOneOfAMac()
        {
            var handle = Open();
            var all = Identify(handle, ALL);
            Assert.Equal(3, all.Select(n => Convert.ToHexString(n.MacAddress)).Distinct().Count());

            var one = Assert.Single(Identify(handle, TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-20")));
            Assert.Equal(TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-20"), one.MacAddress);
            Assert.Equal("plc-line1", Name(one));
            Assert.Empty(Identify(handle, TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-99")));
            S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero);
        }

        [Fact]
        public void IpParametersSetAreReadBack()
        {
            var handle = Open();
            var mac = TypeConverter.MacAddressStrToBytes(PLC2);
            uint ip = BitConverter.ToUInt32(IPAddress.Parse("10.0.5.7").GetAddressBytes());
            var set = new S7IE_REQ_SetIeParams
            {
                LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = mac,
                LengthOfIpStruct = (ushort)Marshal.SizeOf<IPSTRUCT>(),
                IpStruct = new IPSTRUCT { IpActive = true, LocalIpAddress = ip, LocalSubnetMask = BitConverter.ToUInt32(IPAddress.Parse("255.255.0.0").GetAddressBytes()) },
                DhcpStruct = new DHCPSTRUCT { optionvalue1 = new byte[250] },
                DnsStruct = new DNSSTRUCT { HostName = new byte[S7DosConst.MAX_STRING_LENGTH] },
            };
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7ie_SetIeParam(handle, IntPtr.Zero, IntPtr.Zero, 0, ref set, Marshal.SizeOf(set)));

            var get = new S7IE_REQ_GetIeParams { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = mac };
            var res = new S7IE_RES_GetIeParams();
            int resBytes = 0;
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7ie_GetIeParam(handle, IntPtr.Zero, IntPtr.Zero, 0, ref get, Marshal.SizeOf(get), ref res, Marshal.SizeOf(res), ref resBytes));
            Assert.Equal(ip, res.IpStruct.LocalIpAddress);
            Assert.Equal("255.255.0.0", new IPAddress(res.IpStruct.LocalSubnetMask).ToString());
            Assert.Equal(IPAddress.Parse("10.0.5.7").GetAddressBytes(), Assert.Single(Identify(handle, mac)).IPAdress);
            S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero);
        }

        [Fact]
        public void RenamedStationIsIdentifiedUnderItsNewName()
        {
            var handle = Open();
            var mac = TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-21");
            var name = new byte[S7DosConst.MAX_STRING_LENGTH];
            int length = Encoding.ASCII.GetBytes("hmi-renamed", name);
            var req = new S7IE_REQ_SetNameOfStation { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = mac, LengthOfStationName = (byte)length, StationName = name };
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7ie_SetNameOfStation(handle, IntPtr.Zero, IntPtr.Zero, 0, ref req, Marshal.SizeOf(req)));
            Assert.Equal("hmi-renamed", Name(Assert.Single(Identify(handle, mac))));
            S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero);
        }

        [Fact]
        public void ShowLocationFailsForAnUnknownMac()
        {
            var handle = Open();
            var known = new S7IE_REQ_ShowLocation { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = TypeConverter.MacAddressStrToBytes(PLC2) };
            var unknown = new S7IE_REQ_ShowLocation { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-99") };
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.S7ie_ShowLocation(handle, IntPtr.Zero, IntPtr.Zero, 0, ref known, Marshal.SizeOf(known)));
            Assert.Equal((int)S7DosError.FAIL, S7DosFuncs.S7ie_ShowLocation(handle, IntPtr.Zero, IntPtr.Zero, 0, ref unknown, Marshal.SizeOf(unknown)));
            S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero);
        }

        [Fact]
        public void LogicalDeviceOfANetworkTypeHasItsValues()
        {
            int size = S7DosConst.MAX_BUFFER_LENGTH;
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.LogDeviceGetEnum(S7DosConst.PGSP_TCPIP_NT_NAME, 0, out string device, ref size));
            Assert.Equal(device.Length, size);

            size = S7DosConst.MAX_BUFFER_LENGTH;
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.LogDeviceGetValue(device, S7DosConst.PGSP_NET_TYPE_LINK, out string netTypes, ref size));
            Assert.Contains(S7DosConst.PGSP_TCPIP_NT_NAME, netTypes.Split(S7DosConst.PGSP_NET_TYPE_SEPERATORS.ToCharArray()));
            size = S7DosConst.MAX_BUFFER_LENGTH;
            Assert.Equal((int)S7DosError.SUCCESS, S7DosFuncs.LogDeviceGetValue(device, S7DosConst.PGSP_HARDWARE_ID_LINK, out string hardwareId, ref size));
            Assert.NotEmpty(hardwareId);

            size = S7DosConst.MAX_BUFFER_LENGTH;
            Assert.Equal((int)S7DosError.FAIL, S7DosFuncs.LogDeviceGetEnum(S7DosConst.PGSP_TCPIP_NT_NAME, 99, out _, ref size));
        }
    }
}
