/*
 * Builds MQTT topic strings and QoS 1 subscribe filters per device code or account, and sorts
 * received messages by the last segment of their topic. Every subscribe generator wraps the output
 * of its unsubscribe twin, so subscribing and unsubscribing always address the same topics. The
 * message checks compare that last segment with "sync", with "response" for command replies, or
 * with the handler keys of SimicasMqttClient.
 */
using System.Text.Json;
using MQTTnet;
using MQTTnet.Packets;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    /// <summary>
    /// Topics: simicas/{deviceCode}/vpn/sync, simicas/{deviceCode}/vpn/broadcast, simicas/{deviceCode}/command/request,
    /// simicas/{deviceCode}/command/response, simicas/pc/account/{user}/kicked
    /// </summary>
    internal static class SimicasMQTTExtension
    {
        /// <summary>
        /// These must equal the trailing segment of the topics built below, because incoming
        /// messages are classified by that segment alone.
        /// </summary>
        public const string SYNC = "sync";
        public const string BROADCAST = "broadcast";
        public const string KICKED = "kicked";
        public const string RESPONSE = "response";

        public static string GenerateSimicasPublishTopic(string deviceCode) => $"simicas/{deviceCode}/command/request";

        public static List<MqttTopicFilter> GenerateSimicasSyncSubscribeTopic(List<string> deviceCodes) => Filters(GenerateSimicasSyncUnSubscribeTopic(deviceCodes));

        public static List<string> GenerateSimicasSyncUnSubscribeTopic(List<string> deviceCodes) => deviceCodes.Select(c => $"simicas/{c}/vpn/{SYNC}").ToList();

        public static List<MqttTopicFilter> GenerateSimicasResponseSubscribeTopic(List<string> deviceCodes) => Filters(GenerateSimicasResponseUnSubscribeTopic(deviceCodes));

        public static List<string> GenerateSimicasResponseUnSubscribeTopic(List<string> deviceCodes) => deviceCodes.Select(c => $"simicas/{c}/command/{RESPONSE}").ToList();

        public static List<MqttTopicFilter> GenerateSimicasDeviceStateSubscribeTopic(List<string> deviceCodes) => Filters(GenerateSimicasDeviceStateUnSubscribeTopic(deviceCodes));

        public static List<string> GenerateSimicasDeviceStateUnSubscribeTopic(List<string> deviceCodes) => deviceCodes.Select(c => $"simicas/{c}/vpn/{BROADCAST}").ToList();

        /// <summary>
        /// Wraps the single topic in a one-element list so Filters can be reused, then takes that
        /// element.
        /// </summary>
        public static MqttTopicFilter GenerateSimicasAccountKickedSubscribeTopic(string user) => Filters(new List<string> { GenerateSimicasAccountKickedUnSubscribeTopic(user) })[0];

        public static string GenerateSimicasAccountKickedUnSubscribeTopic(string user) => $"simicas/pc/account/{user}/{KICKED}";

        /// <summary>
        /// Produces JSON such as {"ping":"&lt;guid&gt;"}, with the Guid in its default hyphenated
        /// form.
        /// </summary>
        public static string GenerateSimicasMqttTestPingMsg(Guid id) => JsonSerializer.Serialize(new { ping = id });

        /// <summary>
        /// For example, "simicas/A1/vpn/sync" gives "sync". A null topic gives an empty string,
        /// which matches none of the constants.
        /// </summary>
        public static string TopicLastPart(MqttApplicationMessageReceivedEventArgs arg) => arg.ApplicationMessage.Topic?.Split('/').Last() ?? string.Empty;

        /// <summary>
        /// True for every message that is not a sync message, including broadcast, response and
        /// kicked.
        /// </summary>
        public static bool IsNotSyncMsg(MqttApplicationMessageReceivedEventArgs arg) => !SYNC.Equals(TopicLastPart(arg));

        /// <summary>
        /// commands are answered on the response topic only
        /// </summary>
        public static bool IsInValidControlMsg(MqttApplicationMessageReceivedEventArgs arg) => !RESPONSE.Equals(TopicLastPart(arg));

        /// <summary>
        /// other messages need a handler for their topic
        /// </summary>
        public static bool IsInValidNoControlMsg(MqttApplicationMessageReceivedEventArgs arg) => !SimicasMqttClient.SimicasNoControlMqttMessageHandlers.ContainsKey(TopicLastPart(arg));

        private static List<MqttTopicFilter> Filters(List<string> topics) => topics.Select(t => new MqttTopicFilterBuilder().WithTopic(t).WithAtLeastOnceQoS().Build()).ToList();
    }
}
