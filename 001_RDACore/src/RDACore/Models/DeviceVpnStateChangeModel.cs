/*
 * Mutable pair of a device code and its VPN operation state flag.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class DeviceVpnStateChangeModel
    {
        public string DeviceCode { get; set; }

        public bool VpnOpState { get; set; }
    }
}
