/*
 * A list of device records, each with a code, a name and a plain true-or-false VPN state.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class PageDevices
    {
        public List<Device> Records { get; set; }
    }

    public class Device
    {
        public string DeviceCode { get; set; }

        public string DeviceName { get; set; }

        public bool VpnState { get; set; }
    }
}
