namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    /// <summary>
    /// Broker endpoint and credentials. The port is numeric here, unlike the string ports of the
    /// HTTP clients.
    /// </summary>
    public class MqttConnectionInfo
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// "ssl" for TLS, else plain TCP
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// PEM certificate of the broker
        /// </summary>
        public string Certificate { get; set; }
    }
}
