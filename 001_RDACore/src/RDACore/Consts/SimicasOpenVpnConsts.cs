namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class SimicasOpenVpnConsts
    {
        public static readonly Version MINIMUM_OPENVPN_VER = new Version(2, 5, 0);

        /// <summary>
        /// written over configuration files before they are deleted
        /// </summary>
        public static readonly byte[] EMPTY_CONF = Array.Empty<byte>();
    }
}
