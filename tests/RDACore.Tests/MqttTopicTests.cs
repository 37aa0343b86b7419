/*
 * Checks the MQTT payloads and topics the client builds against the dispatch tables of
 * SimicasMqttClient. Each VPN status command must carry a fresh commandId. Each generated
 * subscribe topic must end in a key of the no-control handler table. The test then assigns new
 * tables to both handler properties and checks that each holds the one handler it was given.
 */
using System.Text.Json;
using MQTTnet;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    public class MqttTopicTests
    {
        [Fact]
        public void EachVpnStatusCommandHasANewCommandId()
        {
            var first = JsonDocument.Parse(SimicasMqttCommands.VpnStatusCommand).RootElement;
            var second = JsonDocument.Parse(SimicasMqttCommands.VpnStatusCommand).RootElement;
            // Reading the property twice must give two different commandId values, so the property
            // builds a new command on each read.
            Assert.NotEqual(first.GetProperty("commandId").GetUInt32(), second.GetProperty("commandId").GetUInt32());
            Assert.Equal("1", first.GetProperty("commandType").GetString());
        }

        [Fact]
        public void TopicsEndInTheDispatcherKeys()
        {
            _ = RdaClient.Instance.Host; // the clients register their handlers
            _ = RdaClient.Instance.VpnOpen;
            var codes = new List<string> { "dev1" };
            var topics = new Dictionary<string, string>
            {
                ["sync"] = SimicasMQTTExtension.GenerateSimicasSyncSubscribeTopic(codes)[0].Topic,
                ["broadcast"] = SimicasMQTTExtension.GenerateSimicasDeviceStateSubscribeTopic(codes)[0].Topic,
                ["kicked"] = SimicasMQTTExtension.GenerateSimicasAccountKickedSubscribeTopic("alice").Topic,
            };
            // Example: for device dev1 the sync topic must end in "/sync", and "sync" must be a
            // key of the no-control table.
            foreach (var (key, topic) in topics)
            {
                Assert.Equal(key, topic.Split('/').Last());
                Assert.True(SimicasMqttClient.SimicasNoControlMqttMessageHandlers.ContainsKey(key), key);
            }
            var kicked = topics["kicked"].Split('/');
            Assert.Equal(5, kicked.Length);
            Assert.Equal("alice", kicked[3]);
            Assert.Equal("response", SimicasMQTTExtension.GenerateSimicasResponseUnSubscribeTopic(codes)[0].Split('/').Last());

            Action<MqttApplicationMessageReceivedEventArgs> handler = _ => { };
            // The finally removes the added keys even when an assert fails, because the handler
            // tables are static and tests later in the sequential run use them.
            try
            {
                SimicasMqttClient.SimicasControlMqttMessageHandlers = new Dictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>> { ["9"] = [handler] };
                SimicasMqttClient.SimicasNoControlMqttMessageHandlers = new Dictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>> { ["state"] = [handler] };
                Assert.Same(handler, Assert.Single(SimicasMqttClient.SimicasControlMqttMessageHandlers["9"]));
                Assert.Same(handler, Assert.Single(SimicasMqttClient.SimicasNoControlMqttMessageHandlers["state"]));
            }
            finally
            {
                SimicasMqttClient.SimicasControlMqttMessageHandlers.Remove("9");
                SimicasMqttClient.SimicasNoControlMqttMessageHandlers.Remove("state");
            }
        }
    }
}
