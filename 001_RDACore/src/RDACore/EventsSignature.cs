namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public static class EventsSignature
    {
        public delegate void DeviceRefreshHandler(DeviceRefreshModel device);

        public delegate void VpnDisconnectHandler(string message);

        public delegate void DeviceVpnOpDisable(DeviceVpnStateChangeModel state, bool vpnClosed);

        public delegate void VpnReconnectHandler();

        public delegate bool ReLoginHandler(TokenInvalidReasonEnum reason);

        public delegate bool ForceKillVPNEvent();

        /// <summary>
        /// tokenTimeout: true when the token expired, false when the account logged in on another client
        /// </summary>
        public delegate void AccountKicked(bool tokenTimeout);

        public delegate void NetworkQualityTest(NetworkQuality quality);
    }
}
