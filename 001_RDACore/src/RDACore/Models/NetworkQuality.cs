/*
 * Network test result: stability, success rate and latency fixed at construction, plus an MQTT
 * stability flag that can be set afterwards.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class NetworkQuality
    {
        public NetworkQuality(bool stable, double successRate, uint latencyMs)
        {
            IsStable = stable;
            SuccessRate = successRate;
            LatencyMs = latencyMs;
        }

        public bool IsStable { get; }

        public double SuccessRate { get; }

        public uint LatencyMs { get; }

        public bool IsMqttStable { get; set; }
    }
}
