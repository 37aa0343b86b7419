/*
 * Holds a VPN instance's id and name as settable strings.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class VpnInstance
    {
        public string InstanceId { get; set; }

        public string InstanceName { get; set; }
    }
}
