/*
 * Immutable snapshot of one device refresh: VPN state and instance, product key, LAN settings,
 * four PLC address triples, name and version. One constructor takes the user the event came from
 * and leaves the tunnel fields blank. The other takes panel validity and the local tunnel address
 * and leaves the user unset.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class DeviceRefreshModel
    {
        /// <summary>
        /// Chains to the full constructor with NetPanelIpValid null and LocalTapIp empty, then sets
        /// SourceUser, which the chained constructor has no parameter for.
        /// </summary>
        public DeviceRefreshModel(DateTime eventTime, string deviceCode, string vpnInstanceId, bool? vpnState, string productKey,
            string lanIp, string lanMask, string lanGateway,
            string plc1Ip, string plc1Mask, string plc1Gateway, string plc2Ip, string plc2Mask, string plc2Gateway,
            string plc3Ip, string plc3Mask, string plc3Gateway, string plc4Ip, string plc4Mask, string plc4Gateway, string sourceUser,
            string deviceName, string deviceVersion)
            : this(eventTime, deviceCode, vpnInstanceId, vpnState, productKey, null, string.Empty, lanIp, lanMask, lanGateway,
                  plc1Ip, plc1Mask, plc1Gateway, plc2Ip, plc2Mask, plc2Gateway, plc3Ip, plc3Mask, plc3Gateway, plc4Ip, plc4Mask, plc4Gateway,
                  deviceName, deviceVersion)
        {
            SourceUser = sourceUser;
        }

        /// <summary>
        /// The parameters are positional strings in the order IP, mask, gateway for the LAN and for
        /// each PLC, so swapped arguments still compile. SourceUser stays null on this path.
        /// </summary>
        public DeviceRefreshModel(DateTime eventTime, string deviceCode, string vpnInstanceId, bool? vpnState, string productKey,
            bool? netPanelIpValid, string localTapIp, string lanIp, string lanMask, string lanGateway,
            string plc1Ip, string plc1Mask, string plc1Gateway, string plc2Ip, string plc2Mask, string plc2Gateway,
            string plc3Ip, string plc3Mask, string plc3Gateway, string plc4Ip, string plc4Mask, string plc4Gateway,
            string deviceName, string deviceVersion)
        {
            EventTime = eventTime;
            DeviceCode = deviceCode;
            VpnInstanceId = vpnInstanceId;
            // Null is passed through unchanged, so consumers see three states: true, false or
            // null.
            VpnState = vpnState;
            ProductKey = productKey;
            // Null whenever the model is built through the first constructor.
            NetPanelIpValid = netPanelIpValid;
            LocalTapIp = localTapIp;
            LanIp = lanIp;
            LanMask = lanMask;
            LanGateway = lanGateway;
            Plc1Ip = plc1Ip;
            Plc1Mask = plc1Mask;
            Plc1Gateway = plc1Gateway;
            Plc2Ip = plc2Ip;
            Plc2Mask = plc2Mask;
            Plc2Gateway = plc2Gateway;
            Plc3Ip = plc3Ip;
            Plc3Mask = plc3Mask;
            Plc3Gateway = plc3Gateway;
            Plc4Ip = plc4Ip;
            Plc4Mask = plc4Mask;
            Plc4Gateway = plc4Gateway;
            DeviceName = deviceName;
            DeviceVersion = deviceVersion;
        }

        public DateTime EventTime { get; }
        public string DeviceCode { get; }
        public string VpnInstanceId { get; }
        public bool? VpnState { get; }
        public string ProductKey { get; }
        public bool? NetPanelIpValid { get; }
        /// <summary>
        /// Empty, not null, when the model is built through the first constructor.
        /// </summary>
        public string LocalTapIp { get; }
        public string LanIp { get; }
        public string LanMask { get; }
        public string LanGateway { get; }
        public string Plc1Ip { get; }
        public string Plc1Mask { get; }
        public string Plc1Gateway { get; }
        public string Plc2Ip { get; }
        public string Plc2Mask { get; }
        public string Plc2Gateway { get; }
        public string Plc3Ip { get; }
        public string Plc3Mask { get; }
        public string Plc3Gateway { get; }
        public string Plc4Ip { get; }
        public string Plc4Mask { get; }
        public string Plc4Gateway { get; }
        /// <summary>
        /// Null when the model is built through the second constructor.
        /// </summary>
        public string SourceUser { get; }
        public string DeviceName { get; }
        public string DeviceVersion { get; }
    }
}
