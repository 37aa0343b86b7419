/*
 * Decides whether the open tunnel's local address has to be reassigned because it lies outside the
 * selected device's LAN subnet.
 */
using System.Net;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class SimicasVPNClientExtension
    {
        /// <summary>
        /// The open VPN is that device's and the TAP IP is not in the device LAN
        /// </summary>
        public static bool NeedReAllocateIp(string tapIp, string lanIp, string deviceCode, string lanMask)
        {
            if (!OpenVPNClient.Instance.VpnOpen || !string.Equals(deviceCode, OpenVPNClient.Instance.CurrentDeviceCode))
            {
                return false;
            }
            // Any address or mask that fails to parse counts as needing reassignment.
            if (!IPAddress.TryParse(tapIp, out var tap) || !IPAddress.TryParse(lanIp, out var lan) || !IPAddress.TryParse(lanMask, out var mask))
            {
                return true;
            }
            byte[] tapBytes = tap.GetAddressBytes(), lanBytes = lan.GetAddressBytes(), maskBytes = mask.GetAddressBytes();
            for (int i = 0; i < maskBytes.Length; i++)
            {
                if ((tapBytes[i] & maskBytes[i]) != (lanBytes[i] & maskBytes[i]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
