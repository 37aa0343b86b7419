using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    /// <summary>
    /// One SIMICAS platform stand-in for all tests: RdaClient and its MQTT client are singletons
    /// </summary>
    public sealed class PlatformFixture : IAsyncLifetime
    {
        public SimicasPlatform Platform { get; private set; }

        public int HttpPort { get; } = FreePort();

        public int MqttPort { get; } = FreePort();

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            Platform = await SimicasPlatform.StartAsync(HttpPort, MqttPort);
            RdaClient.Instance.Host = "http://127.0.0.1";
            RdaClient.Instance.Port = HttpPort.ToString();
        }

        public async Task DisposeAsync() => await Platform.DisposeAsync();
    }

    [CollectionDefinition("platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }
}
