/*
 * Two reachability probes for a panel IP that log and return false instead of throwing. One is a
 * TCP connect to port 5001 and the other an ICMP ping, each limited to 3 seconds.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class SmartLinePanelHttpClientExtension
    {
        private const int PANEL_PORT = 5001;
        private const int TIMEOUT_MS = 3000;

        /// <summary>
        /// The panel's transfer server answers at that IP
        /// </summary>
        public static async Task<bool> IsPanelConnectionValid(string ip)
        {
            try
            {
                using var client = new TcpClient();
                // When the token fires, ConnectAsync throws OperationCanceledException, which the
                // catch turns into false.
                using var cts = new CancellationTokenSource(TIMEOUT_MS);
                await client.ConnectAsync(ip, PANEL_PORT, cts.Token);
                // The connection is closed as soon as the client is disposed, so only acceptance
                // of the connection is tested.
                return true;
            }
            catch (Exception e)
            {
                LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Warning, $"Panel {ip} not reachable: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The panel answers a ping at that IP
        /// </summary>
        public static async Task<bool> IsIpConnectionValid(string ip)
        {
            try
            {
                using var ping = new Ping();
                // A timed-out or unreachable ping returns a non-success status rather than
                // throwing. Exceptions come from cases such as an unresolvable name.
                return (await ping.SendPingAsync(ip, TIMEOUT_MS)).Status == IPStatus.Success;
            }
            catch (Exception e)
            {
                LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Warning, $"Ping {ip} failed: {e.Message}");
                return false;
            }
        }
    }
}
