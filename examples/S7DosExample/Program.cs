// Opens S7DOS, lists the stations, renames the first one, lists again, reads its IP parameters, closes.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Siemens.Welrator.Hmi.Utah.S7DosWrapper;
using static Siemens.Welrator.Hmi.Utah.S7DosWrapper.S7DosStruct;

var target = new TARGET_OBJ { db_obj_typ = S7DosConst.S7DOS_DB_OBJ_TYPE };
var info = new DB_INFO_BLK();
IntPtr handle = IntPtr.Zero;
// s7db_open fills handle, and every later call uses it. Its result is only printed, so the run
// goes on even if the open fails.
Console.WriteLine($"s7db_open: {(S7DosError)S7DosFuncs.S7db_open(IntPtr.Zero, IntPtr.Zero, 0, ref target, ref handle, ref info, (ushort)Marshal.SizeOf(info))}");

List<CD7NODESTRUCT> Identify()
{
    // Six 0xff bytes form the Ethernet broadcast MAC. The filter buffer is all zeros, and its
    // stated size is EMPTY_FILTER_REQ_BUFFER_SIZE.
    var req = new S7IE_REQ_Identify { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = Enumerable.Repeat((byte)0xff, 6).ToArray(), FilterData = new byte[S7DosConst.MAX_STRING_LENGTH] };
    IntPtr reqPtr = TypeConverter.StructToIntPtr(req);
    int resSize = Marshal.SizeOf<S7IE_RES_Identify>();
    IntPtr resPtr = Marshal.AllocHGlobal(resSize);
    uint resBytes = 0;
    S7DosFuncs.S7ie_Identify(handle, IntPtr.Zero, IntPtr.Zero, 0, reqPtr, S7DosConst.EMPTY_FILTER_REQ_BUFFER_SIZE, resPtr, (uint)resSize, ref resBytes);
    var res = Marshal.PtrToStructure<S7IE_RES_Identify>(resPtr);
    // Both buffers are freed only after PtrToStructure has copied the response out of resPtr.
    Marshal.FreeHGlobal(reqPtr);
    Marshal.FreeHGlobal(resPtr);
    // Only the first CountOfNodes entries of the fixed Node array are used.
    var nodes = res.Node.Take(res.CountOfNodes).ToList();
    foreach (var node in nodes)
    {
        // The name and type fields are fixed-size buffers, so LengthName and LengthType bound the
        // text.
        Console.WriteLine($"  {BitConverter.ToString(node.MacAddress)}  {Encoding.ASCII.GetString(node.NameOfStation, 0, node.LengthName),-12} " +
            $"{Encoding.ASCII.GetString(node.TypeOfStation, 0, node.LengthType),-16} {new IPAddress(node.IPAdress)}");
    }
    return nodes;
}

Console.WriteLine("Stations:");
var stations = Identify();
if (stations.Count == 0)
{
    Console.WriteLine("No station answered.");
    // The handle is closed before the early return too.
    Console.WriteLine($"s7db_close: {(S7DosError)S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero)}");
    return;
}
// The MAC is kept because the rename and the parameter read address the station by MAC, not by its
// name.
var mac = stations[0].MacAddress;

var name = new byte[S7DosConst.MAX_STRING_LENGTH];
// GetBytes writes into name and returns the byte count, so the trailing bytes stay zero. A name
// longer than MAX_STRING_LENGTH throws.
var rename = new S7IE_REQ_SetNameOfStation { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = mac, LengthOfStationName = (byte)Encoding.ASCII.GetBytes("plc-renamed", name), StationName = name };
Console.WriteLine($"s7ie_SetNameOfStation: {(S7DosError)S7DosFuncs.S7ie_SetNameOfStation(handle, IntPtr.Zero, IntPtr.Zero, 0, ref rename, Marshal.SizeOf(rename))}");
Console.WriteLine("Stations after the rename:");
// This listing is only printed, and its result is dropped.
Identify();

var get = new S7IE_REQ_GetIeParams { LengthOfMACAddress = S7DosConst.MAC_ADDR_LEN, MACAddress = mac };
var ie = new S7IE_RES_GetIeParams();
int ieBytes = 0;
Console.WriteLine($"s7ie_GetIeParam: {(S7DosError)S7DosFuncs.S7ie_GetIeParam(handle, IntPtr.Zero, IntPtr.Zero, 0, ref get, Marshal.SizeOf(get), ref ie, Marshal.SizeOf(ie), ref ieBytes)}" +
    $" ip {new IPAddress(ie.IpStruct.LocalIpAddress)} mask {new IPAddress(ie.IpStruct.LocalSubnetMask)} router {new IPAddress(ie.IpStruct.LocalDefaultRouter)}");
Console.WriteLine($"s7db_close: {(S7DosError)S7DosFuncs.S7db_close(handle, IntPtr.Zero, IntPtr.Zero)}");
