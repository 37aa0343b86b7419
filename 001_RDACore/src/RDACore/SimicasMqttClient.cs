/*
 * Wraps two MQTTnet clients behind static members: one over plain TCP and one over TLS. The
 * isMqttClientTlsProtocol flag picks which one every send and subscribe uses, and each call
 * reconnects through the matching Init method when that client is down. Connection info must first
 * be given to an Init method, because reconnects reuse it and throw when it was never set.
 * Subscriptions are tracked per device code, so ReplaceSubscribe can subscribe only additions and
 * unsubscribe only removals. Every incoming message passes through RecvMqttMsg, which drops
 * repeats and unknown commands and then dispatches either by command type (messages with a
 * commandId) or by the topic's last segment. IsMqttAlive checks the round trip by publishing to a
 * ping topic and watching the shared received flag.
 */
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    /// <summary>
    /// Every member is static and the constructor is private, so one set of clients, handler
    /// tables, history queues and subscription lists serves the whole process.
    /// </summary>
    internal sealed class SimicasMqttClient
    {
        /// <summary>
        /// Creates both clients in the static constructor and every replacement client in the Init
        /// methods.
        /// </summary>
        private static readonly MqttClientFactory mqttFactory;

        /// <summary>
        /// Last connection info passed to an Init method. A null argument keeps the previous value,
        /// and every automatic reconnect in the send and subscribe methods reuses it.
        /// </summary>
        private static MqttConnectionInfo mqttInfo;

        /// <summary>
        /// Plain TCP client. InitMqttClient replaces it with a fresh instance on each reconnect, so
        /// code should read the field again rather than keep an old instance.
        /// </summary>
        private static IMqttClient mqttClient;

        /// <summary>
        /// TLS client, replaced on each reconnect by InitMqttTLSClient in the same way as the plain
        /// one.
        /// </summary>
        private static IMqttClient mqttTLSClient;

        /// <summary>
        /// Handlers for messages that carry a commandId, keyed by the command type that
        /// idCommandMap gives for that id. Each list runs in order on the receive callback.
        /// </summary>
        private static IDictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>> simicasControlMqttMessageHandlers;

        /// <summary>
        /// Handlers for messages without a commandId, keyed by the topic's last segment as returned
        /// by TopicLastPart. The static constructor registers the device-refresh handler under
        /// "sync".
        /// </summary>
        private static IDictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>> simicasNoControlMqttMessageDispatcher;

        /// <summary>
        /// Client id put into both option builders when connecting, so a value set after connecting
        /// only takes effect on the next reconnect.
        /// </summary>
        private static string clientId = null;

        /// <summary>
        /// Set to true by every message that reaches RecvMqttMsg, ping messages included.
        /// IsMqttAlive resets it before sending its ping.
        /// </summary>
        private static bool canRecvMsgFromServer = false;

        /// <summary>
        /// PEM text of the pinned certificate. The validation callback reads it on every TLS
        /// handshake.
        /// </summary>
        private static string certStr = null;

        /// <summary>
        /// Device codes whose sync and device-state topics are subscribed. Both subscribe methods
        /// update it only after their broker calls succeed, and ReplaceSubscribe diffs new sets
        /// against it.
        /// </summary>
        private static List<string> oldSyncDeviceCodes = new List<string>();

        /// <summary>
        /// Device codes whose response topics are subscribed; kept alongside the sync list by the
        /// same two methods.
        /// </summary>
        private static List<string> oldResponseDeviceCodes = new List<string>();

        /// <summary>
        /// Highest accepted eventTime for non-control messages. It is read and written only while
        /// the non-control drop flag is true.
        /// </summary>
        private static long syncEventTimeLast = 0;

        /// <summary>
        /// Same high-water mark for control messages, shared by both control dispatch blocks in
        /// RecvMqttMsg.
        /// </summary>
        private static long commandEventTimeLast = 0;

        /// <summary>
        /// Counts tolerated handler exceptions. It is reset to zero at the start of every received
        /// message and after a successful handler loop, so the limit applies within one message.
        /// </summary>
        private static uint currentExceptionOccruerCount = 0;

        /// <summary>
        /// With the current flags, failures one to ten in one message's handler loop are counted
        /// and skipped; the eleventh resets the counter and throws.
        /// </summary>
        private static uint maxExceptionOccruerCount = 10;

        /// <summary>
        /// True selects the TLS client and false the plain one for every send, subscribe and
        /// reconnect. Changing it does not disconnect the other client.
        /// </summary>
        private static bool isMqttClientTlsProtocol = true;

        /// <summary>
        /// While the flag below is false, true here makes handler exceptions count against the
        /// limit instead of throwing at once; with false the first failure would throw.
        /// </summary>
        private static bool needIgnoreSingleHandlerExecuteExceptionWhenExecuteHandlers = true;

        /// <summary>
        /// When true, every handler exception is swallowed without touching the counter, because
        /// the whole counting block sits under its negation.
        /// </summary>
        private static bool needIgnoreMultiHandlerExecuteExceptionWhenExecuteHandlers = false;

        /// <summary>
        /// When true, control messages whose non-zero eventTime is not newer than
        /// commandEventTimeLast are dropped. With false, that mark is never read or written.
        /// </summary>
        private static bool needDropOutOfDateSimicasControlMqttMsg = false;

        /// <summary>
        /// Same drop rule for non-control messages, applied against syncEventTimeLast.
        /// </summary>
        private static bool needDropOutOfDateSimicasNoControlMqttMsg = false;

        /// <summary>
        /// When false, the validation callback accepts any server certificate without reading
        /// certStr.
        /// </summary>
        private static bool forceValidateCert = true;

        /// <summary>
        /// Keyed by command id. RecvMqttMsg dispatches a control message only when its id is
        /// present here and in idCommandMap, but it never reads or sets the events itself.
        /// </summary>
        private static ConcurrentDictionary<uint, System.Threading.AutoResetEvent> triggerMap=new ConcurrentDictionary<uint, System.Threading.AutoResetEvent>();

        /// <summary>
        /// Maps a command id to the command type that serves as the key into the control handler
        /// table.
        /// </summary>
        private static ConcurrentDictionary<uint, string> idCommandMap = new ConcurrentDictionary<uint, string>();

        private static ConcurrentDictionary<uint, object> mqttSessionContext = new ConcurrentDictionary<uint, object>();

        /// <summary>
        /// Ids of control messages already dispatched, capped at 4096 by dropping the oldest. A
        /// repeated id is ignored, so each id is handled once while it stays in the window.
        /// </summary>
        private static ConcurrentQueue<uint> historyCommandIdQueue=new ConcurrentQueue<uint>();

        /// <summary>
        /// Payloads of recent non-sync messages, capped at 1024 by dropping the oldest. An
        /// identical payload arriving again is ignored while it stays in the window.
        /// </summary>
        private static ConcurrentQueue<string> historyPayloadQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Serialises AppendSubscribe calls with each other only. ReplaceSubscribe has its own
        /// limiter, so one call of each can run at the same time.
        /// </summary>
        private static System.Threading.SemaphoreSlim appendSubscribeConcurrentLimiter = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Serialises ReplaceSubscribe calls, so two replacements never read and rewrite the
        /// tracked device lists at once.
        /// </summary>
        private static System.Threading.SemaphoreSlim replaceSubscribeConcurrentLimiter = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Prefix of connect exception messages that the Init methods turn into a host-resolution
        /// failure naming the host. Any other connect failure becomes MqttServerFail.
        /// </summary>
        private const string MQTT_HOST_ERROR = "Error while connecting host";

        /// <summary>
        /// TLS validation callback. It throws when the pinned certificate is missing or expired,
        /// returns false for other rejections, and accepts only a chain that validates, or ends at
        /// the pinned certificate as root, and also contains the pinned certificate.
        /// </summary>
        private static bool ValidateSIMICASCertificate(MqttClientCertificateValidationEventArgs arg)
        {
            if (!forceValidateCert)
            {
                return  true;
            }
            if (string.IsNullOrEmpty(certStr))
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.InvalidSimicasCert;
            }
            // Takes the text between the first BEGIN marker and the next END marker and
            // base64-decodes it, skipping the line breaks inside the block. If certStr holds
            // several certificates, only the first is pinned.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certStr.Split("-----BEGIN CERTIFICATE-----")[1].Split("-----END CERTIFICATE-----")[0]));

            // The pinned certificate must be within its validity window by the local clock, and
            // the handshake must have produced a non-empty chain. Otherwise this throws, which
            // aborts the connect and lands in InitMqttTLSClient's catch.
            if (cert == null || arg.Chain == null || arg.Chain.ChainElements == null || arg.Chain.ChainElements.Count == 0 || cert.NotBefore > DateTime.Now || cert.NotAfter < DateTime.Now)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.InvalidSimicasCert;
            }

            // Uses the presented certificate directly when it is already an X509Certificate2 and
            // wraps it otherwise.
            X509Certificate2 serverCert = arg.Certificate as X509Certificate2 ?? (arg.Certificate == null ? null : new X509Certificate2(arg.Certificate));
            // Only a missing certificate or a host-name mismatch rejects outright here. Chain
            // errors from the platform are not checked, because the chain is rebuilt below with
            // the pinned certificate.
            if (serverCert == null || (arg.SslPolicyErrors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != SslPolicyErrors.None)
            {
                return false;
            }

            // Rebuilds the same chain object with online revocation checking and no relaxed
            // verification flags, so revocation problems or any other status error make Build
            // fail.
            arg.Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            arg.Chain.ChainPolicy.ExtraStore.Add(cert);//Attempt to build the cert chain, adding the pinned cert to the ExtraStore
            arg.Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            bool chainIsValid = arg.Chain.Build(serverCert);//Did cert chain compile
            // A failed build is still accepted when the chain's last element equals the pinned
            // certificate and every status is NoError or UntrustedRoot. That lets the pinned
            // certificate act as trust anchor without being in the machine store; any other
            // status, such as a revocation one, keeps the result false.
            if (!chainIsValid && arg.Chain.ChainElements.Count > 0)
            {
                X509Certificate2 chainRoot = arg.Chain.ChainElements[arg.Chain.ChainElements.Count - 1].Certificate;
                chainIsValid = Equals(cert, chainRoot) && arg.Chain.ChainStatus.All(status => status.Status == X509ChainStatusFlags.NoError || status.Status == X509ChainStatusFlags.UntrustedRoot);
            }
            bool chainHasSIMICASCert = false;

            // Also requires the pinned certificate somewhere in the built chain, as leaf,
            // intermediate or root. A chain that validates through the system store alone is still
            // refused.
            foreach (X509Certificate2 certInChain in arg.Chain.ChainElements.Select(element => element.Certificate))
            {
                if (Equals(cert, certInChain))
                {
                    chainHasSIMICASCert = true;
                    break;
                }
            }//Check cert chain contained pinned SIMICAS cert

            return chainIsValid && chainHasSIMICASCert;
        }

        /// <summary>
        /// Creates both clients once, registers the device-refresh delegate under "sync" as the
        /// only built-in non-control handler, and attaches the receive callback to both first
        /// instances. The Init methods attach it again after replacing a client.
        /// </summary>
        static SimicasMqttClient()
        {
            mqttFactory = new MqttClientFactory();
            mqttClient = mqttFactory.CreateMqttClient();
            mqttTLSClient = mqttFactory.CreateMqttClient();
            simicasControlMqttMessageHandlers = new Dictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>>();
            simicasNoControlMqttMessageDispatcher = new Dictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>>();
            simicasNoControlMqttMessageDispatcher["sync"] = new List<Action<MqttApplicationMessageReceivedEventArgs>> { HandleDeviceRefresh() };
            mqttTLSClient.ApplicationMessageReceivedAsync += RecvMqttMsg;
            mqttClient.ApplicationMessageReceivedAsync += RecvMqttMsg;
        }

        private SimicasMqttClient()
        {
        }

        /// <summary>
        /// Raised synchronously by the device-refresh handler on the receive callback, after any
        /// tap IP reallocation has finished.
        /// </summary>
        internal static event EventsSignature.DeviceRefreshHandler DeviceRefreshEvent;

        /// <summary>
        /// Exposes the live queue, not a copy, so callers share the dedupe window with RecvMqttMsg.
        /// </summary>
        public static ConcurrentQueue<uint> HistoryCommandIdQueue
        {
            get
            {
                return historyCommandIdQueue;
            }
        }

        /// <summary>
        /// Live map: a control message is dispatched only while its id is a key here.
        /// </summary>
        public static ConcurrentDictionary<uint, System.Threading.AutoResetEvent> TriggerMap
        {
            get
            {
                return triggerMap;
            }
        }

        /// <summary>
        /// Live map from command id to command type. An entry must exist before the matching
        /// response arrives, or RecvMqttMsg discards that response.
        /// </summary>
        public static ConcurrentDictionary<uint, string> IdCommandMap
        {
            get
            {
                return idCommandMap;
            }
        }

        public static ConcurrentDictionary<uint, object> MqttSessionContext
        {
            get
            {
                return mqttSessionContext;
            }
        }


        /// <summary>
        /// Write-only. The value goes into the options of the next connect.
        /// </summary>
        public static string ClientId
        {
            set { clientId = value; }
        }

        /// <summary>
        /// Write-only PEM text, read at each TLS handshake, so a change affects the next connect.
        /// </summary>
        public static string CertString
        {
            set { certStr = value; }
        }

        public static bool ForceValidateCert
        {
            set { forceValidateCert = value; }
        }

        public static bool IsMqttClientTlsProtocol
        {
            get
            {
                return isMqttClientTlsProtocol;
            }
            set
            {
                isMqttClientTlsProtocol = value;
            }
        }

        /// <summary>
        /// Assigning merges rather than replaces: each key's handlers are appended to any existing
        /// list, so assigning the same handler twice makes it run twice per message. Every list in
        /// the assigned dictionary must be non-null, since it is passed to AddRange.
        /// </summary>
        public static IDictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>> SimicasControlMqttMessageHandlers
        {
            get
            {
                return simicasControlMqttMessageHandlers;
            }
            set
            {
                foreach (string key in value.Keys)
                {
                    // A missing key or a stored null list gets a new empty list before the append.
                    if (!simicasControlMqttMessageHandlers.ContainsKey(key) || simicasControlMqttMessageHandlers[key] == null)
                    {
                        simicasControlMqttMessageHandlers[key] = new List<Action<MqttApplicationMessageReceivedEventArgs>>();
                    }
                    simicasControlMqttMessageHandlers[key].AddRange(value[key]);
                }
            }
        }

        /// <summary>
        /// Same merge-on-assign rule for the non-control table. Handlers assigned under "sync" run
        /// after the built-in device-refresh handler.
        /// </summary>
        public static IDictionary<string, List<Action<MqttApplicationMessageReceivedEventArgs>>> SimicasNoControlMqttMessageHandlers
        {
            get
            {
                return simicasNoControlMqttMessageDispatcher;
            }
            set
            {
                foreach (string key in value.Keys)
                {
                    if (!simicasNoControlMqttMessageDispatcher.ContainsKey(key) || simicasNoControlMqttMessageDispatcher[key] == null)
                    {
                        simicasNoControlMqttMessageDispatcher[key] = new List<Action<MqttApplicationMessageReceivedEventArgs>>();
                    }
                    simicasNoControlMqttMessageDispatcher[key].AddRange(value[key]);
                }
            }
        }

        /// <summary>
        /// Publishes one UTF-8 message to every topic at once on the active client. Returns true
        /// only if no publish result reports failure; a null result counts as success. Publish
        /// exceptions are logged and give false, but a failed reconnect or a null or empty topic
        /// list throws, since both happen outside the try.
        /// </summary>
        internal static async Task<bool> SendMqttMsgWithTopicsOneWayNoException(string message, List<string> publishTopics, MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce)
        {
            bool isAllMsgSendSuccess = true;
            
            // Reconnects through the Init method for the active protocol with the stored info. The
            // field is read again afterwards because Init may have replaced the instance.
            IMqttClient currentClient = (isMqttClientTlsProtocol ? mqttTLSClient : mqttClient);
            if (currentClient == null || !currentClient.IsConnected)
            {
                if (!isMqttClientTlsProtocol)
                {
                    await InitMqttClient(mqttInfo);
                    currentClient = mqttClient;
                }
                else
                {
                    await InitMqttTLSClient(mqttInfo);
                    currentClient = mqttTLSClient;
                }

            }

            if (publishTopics == null || publishTopics.Count == 0)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            // Encoded once, so all topics share the same payload array.
            byte[] payload = Encoding.UTF8.GetBytes(message);
            try
            {
                // All publishes start before any is awaited. The shared flag is only ever set to
                // false, so concurrent writes cannot turn a failure back into success. Example:
                // with three topics where the second result is unsuccessful, the method returns
                // false even though the other two succeeded.
                await Task.WhenAll(publishTopics.Select(async topic =>
                {
                    MqttApplicationMessage mqttApplicationMessage = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(false).WithQualityOfServiceLevel(qos).Build();
                    MqttClientPublishResult mqttClientPublishResult = await currentClient.PublishAsync(mqttApplicationMessage);
                    if (mqttClientPublishResult != null && !mqttClientPublishResult.IsSuccess)
                    {
                        isAllMsgSendSuccess = false;
                    }
                }).ToArray());
            }
            catch (Exception mqttServer)
            {
                // One exception from any publish ends the wait and returns false, even though
                // other publishes may already have gone out.
                string ex = "SendMqttMsgWithTopicsOneWayNoException with error: " + mqttServer.Message + " " + mqttServer.StackTrace;
                LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, ex);
                return false;
            }
            
            return isAllMsgSendSuccess;
        }

        /// <summary>
        /// Sends every message to every topic at once: two topics and three messages start six
        /// publishes, each message encoded per publish. It reconnects the active client first, as
        /// the single-message variant does.
        /// </summary>
        internal static async Task<bool> SendMqttMsgsWithTopicsOneWayNoException(List<string> messages, List<string> publishTopics, MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce)
        {
          
            bool isAllMsgSendSuccess = true;
                IMqttClient currentClient = (isMqttClientTlsProtocol ? mqttTLSClient : mqttClient);
                if (currentClient == null || !currentClient.IsConnected)
                {
                    if (!isMqttClientTlsProtocol)
                    {
                        await InitMqttClient(mqttInfo);
                        currentClient = mqttClient;
                    }
                    else
                    {
                        await InitMqttTLSClient(mqttInfo);
                        currentClient = mqttTLSClient;
                    }

                }
                // A null message list throws. A null topic list passes this check, because
                // null?.Count is not equal to zero, and then fails inside the try, giving false.
                // An empty message list publishes nothing and returns true.
                if (messages == null || publishTopics?.Count == 0)
                {
                    throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
                }
                try
                {
                    await Task.WhenAll(publishTopics.Select(async topic =>
                    {
                        await Task.WhenAll(messages.Select(async msg =>
                        {
                            byte[] payload = Encoding.UTF8.GetBytes(msg);
                            MqttApplicationMessage mqttApplicationMessage = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(false).WithQualityOfServiceLevel(qos).Build();
                            MqttClientPublishResult mqttClientPublishResult = await currentClient.PublishAsync(mqttApplicationMessage);
                            if (mqttClientPublishResult != null && !mqttClientPublishResult.IsSuccess)
                            {
                                isAllMsgSendSuccess = false;
                            }
                        }).ToArray());
                    }).ToArray());
                }
                catch (Exception)
                {
                    // Unlike the single-message variant, this catch does not log the exception.
                    return false;
                }
            return isAllMsgSendSuccess;
        }

        /// <summary>
        /// Checks its arguments before reconnecting, publishes once with the retain flag off and
        /// returns the broker's success flag. Publish and reconnect exceptions propagate to the
        /// caller.
        /// </summary>
        internal static async Task<bool> SendMqttMsgOneWay(string message, string publishTopic, MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtLeastOnce)
        {
            if (string.IsNullOrEmpty(publishTopic) || string.IsNullOrEmpty(message))
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            IMqttClient currentClient = (isMqttClientTlsProtocol ? mqttTLSClient : mqttClient);
            if (currentClient == null || !currentClient.IsConnected)
            {
                if (!isMqttClientTlsProtocol)
                {
                    await InitMqttClient(mqttInfo);
                    currentClient = mqttClient;
                }
                else
                {
                    await InitMqttTLSClient(mqttInfo);
                    currentClient = mqttTLSClient;
                }

            }
            byte[] payload = Encoding.UTF8.GetBytes(message);
            MqttApplicationMessage msg = new MqttApplicationMessageBuilder().WithTopic(publishTopic).WithPayload(payload).WithQualityOfServiceLevel(qos).WithRetainFlag(false).Build();
            MqttClientPublishResult pubResult = await currentClient.PublishAsync(msg);
            return pubResult.IsSuccess;
        }

        /// <summary>
        /// Round-trip check: clears the received flag, publishes a ping message with a new GUID to
        /// the ping topic, waits five seconds, and reports alive only if the publish succeeded and
        /// some message arrived meanwhile. Any message counts, not only this ping, and the ping
        /// only comes back once ReplaceSubscribe has subscribed that topic.
        /// </summary>
        internal static async Task<bool> IsMqttAlive()
        {
            canRecvMsgFromServer = false;
            string message = SimicasMQTTExtension.GenerateSimicasMqttTestPingMsg(Guid.NewGuid());
            bool isSendSuccess = false;
            try
            {
                isSendSuccess = await SendMqttMsgOneWay(message, "RDA-TEST-PING",MqttQualityOfServiceLevel.AtLeastOnce);
            }
            catch (Exception ex)
            {
                // A failed send is logged, and the method still waits the full delay before
                // returning false.
                string exceptionMsg = "IsMqttAlive with error: " + ex.Message + " " + ex.StackTrace;
                LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, exceptionMsg);
            }
            await Task.Delay(5000);
            return (isSendSuccess && canRecvMsgFromServer);
        }

        /// <summary>
        /// Detaches the receive callback from both current instances and forgets the tracked device
        /// codes before disconnecting, so messages arriving during shutdown are not dispatched. The
        /// Init methods attach the callback again on the next connect.
        /// </summary>
        internal static async Task CloseClient()
        {
            mqttTLSClient.ApplicationMessageReceivedAsync -= RecvMqttMsg;
            mqttClient.ApplicationMessageReceivedAsync -= RecvMqttMsg;
            oldSyncDeviceCodes = new List<string>();
            oldResponseDeviceCodes = new List<string>();
            // Both disconnects share one try, so if the TLS disconnect throws, the exception is
            // logged and the plain client is left as it is.
            try
            {
                if (mqttTLSClient.IsConnected)
                {
                    await mqttTLSClient.DisconnectAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                if (mqttClient.IsConnected)
                {
                    await mqttClient.DisconnectAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex)
            {
                string exceptionMsg = "Disable mqtt client with error: " + ex.Message + " " + ex.StackTrace;
                LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, exceptionMsg);
            }
        }

        /// <summary>
        /// Stores the info (null keeps the previous one) and connects the plain client over TCP
        /// with MQTT 5, a 60 second keep-alive and a 15 second connect timeout. Turning clean
        /// session off asks the broker to resume any existing session for this client id.
        /// </summary>
        internal static async Task InitMqttClient(MqttConnectionInfo info)
        {
            mqttInfo = info ?? mqttInfo;
            if (mqttInfo == null)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            MqttClientOptions options = new MqttClientOptionsBuilder().WithTcpServer(mqttInfo.Host, mqttInfo.Port).WithClientId(clientId).WithCredentials(mqttInfo.UserName, mqttInfo.Password).WithCleanSession(false).WithKeepAlivePeriod(TimeSpan.FromSeconds(60.0)).WithTimeout(TimeSpan.FromSeconds(15.0)).WithProtocolVersion(MqttProtocolVersion.V500).WithProtocolType(ProtocolType.Tcp)
                .Build();
            try
            {
                // An already connected client is kept as it is. Otherwise the old instance is
                // disposed and a new one connects, so callers must read the field again after this
                // call.
                if (!mqttClient.IsConnected)
                {
                    mqttClient.Dispose();
                    mqttClient = mqttFactory.CreateMqttClient();
                    await mqttClient.ConnectAsync(options);
                }
            }
            catch (Exception mqttServer)
            {
                // A connect failure whose message starts with the host error prefix becomes a
                // localized host-resolution exception formatted with the host name. Every other
                // exception becomes MqttServerFail.
                if (mqttServer.Message.StartsWith(MQTT_HOST_ERROR))
                {
                    throw new SimicasClientException(string.Format(SimicasClientException.EXCEPTION_MSG_MANAGER.GetString(SimicasExceptionTypeEnum.MqttHostAnalysisFail.ToString()), mqttInfo.Host), SimicasExceptionTypeEnum.MqttHostAnalysisFail);
                }
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            // Removing before adding keeps exactly one registration, whether the instance is new
            // or reused.
            mqttClient.ApplicationMessageReceivedAsync -= RecvMqttMsg;
            mqttClient.ApplicationMessageReceivedAsync += RecvMqttMsg;
        }

        /// <summary>
        /// TLS counterpart of InitMqttClient. It allows only TLS 1.2 and 1.3, sends certificate
        /// checks to the pinned-certificate callback, and uses a 60 second connect timeout instead
        /// of 15.
        /// </summary>
        internal static async Task InitMqttTLSClient(MqttConnectionInfo info)
        {
            mqttInfo = info ?? mqttInfo;
            if (mqttInfo == null)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            MqttClientTlsOptions tls = new MqttClientTlsOptions
            {
                UseTls = true,
                SslProtocol = (SslProtocols.Tls12 | SslProtocols.Tls13),
                TrustChain = new X509Certificate2Collection(),
                CertificateValidationHandler = new Func<MqttClientCertificateValidationEventArgs, bool>(ValidateSIMICASCertificate),
                IgnoreCertificateRevocationErrors = false,
                IgnoreCertificateChainErrors = false,
                AllowUntrustedCertificates = false
            };
            MqttClientOptions options = new MqttClientOptionsBuilder().WithTcpServer(mqttInfo.Host, mqttInfo.Port).WithClientId(clientId).WithCredentials(mqttInfo.UserName, mqttInfo.Password).WithCleanSession(value: false).WithKeepAlivePeriod(TimeSpan.FromSeconds(60.0)).WithTimeout(TimeSpan.FromSeconds(60.0)).WithProtocolVersion(MqttProtocolVersion.V500).WithTlsOptions(tls)
                .Build();
            try
            {
                if (!mqttTLSClient.IsConnected)
                {
                    mqttTLSClient.Dispose();
                    mqttTLSClient = mqttFactory.CreateMqttClient();
                    await mqttTLSClient.ConnectAsync(options);
                }
            }
            catch (Exception mqttServer)
            {
                // A certificate rejected or an exception thrown by the validation callback reaches
                // this catch as well. It ends as MqttServerFail unless its message starts with the
                // host error prefix.
                if (mqttServer.Message.StartsWith(MQTT_HOST_ERROR))
                {
                    throw new SimicasClientException(string.Format(SimicasClientException.EXCEPTION_MSG_MANAGER.GetString(SimicasExceptionTypeEnum.MqttHostAnalysisFail.ToString()), mqttInfo.Host), SimicasExceptionTypeEnum.MqttHostAnalysisFail);
                }
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            mqttTLSClient.ApplicationMessageReceivedAsync -= RecvMqttMsg;
            mqttTLSClient.ApplicationMessageReceivedAsync += RecvMqttMsg;
        }

        /// <summary>
        /// Adds subscriptions for more device codes without touching existing ones. For each code
        /// it unsubscribes and then resubscribes the sync, response and device-state topics, so a
        /// code already subscribed is simply refreshed. A list that IsEmpty reports as empty
        /// returns at once.
        /// </summary>
        internal static async Task AppendSubscribe(List<string> deviceCodes)
        {
            if (CommonExtension.IsEmpty<string>(deviceCodes))
            {
                return;
            }
            await appendSubscribeConcurrentLimiter.WaitAsync();
            try
            {
                MqttClientSubscribeOptions subscribeOptions = new MqttClientSubscribeOptions();
                MqttClientUnsubscribeOptions unSubscribeOptions = new MqttClientUnsubscribeOptions();
                unSubscribeOptions.TopicFilters = SimicasMQTTExtension.GenerateSimicasSyncUnSubscribeTopic(deviceCodes);
                unSubscribeOptions.TopicFilters.AddRange(SimicasMQTTExtension.GenerateSimicasResponseUnSubscribeTopic(deviceCodes));
                unSubscribeOptions.TopicFilters.AddRange(SimicasMQTTExtension.GenerateSimicasDeviceStateUnSubscribeTopic(deviceCodes));
                subscribeOptions.TopicFilters = SimicasMQTTExtension.GenerateSimicasSyncSubscribeTopic(deviceCodes);
                subscribeOptions.TopicFilters.AddRange(SimicasMQTTExtension.GenerateSimicasResponseSubscribeTopic(deviceCodes));
                subscribeOptions.TopicFilters.AddRange(SimicasMQTTExtension.GenerateSimicasDeviceStateSubscribeTopic(deviceCodes));
                // Reconnects with the stored info when the active client is down. With no stored
                // info it throws, and the catch below turns that into MqttServerFail like every
                // other failure here.
                if (isMqttClientTlsProtocol)
                {
                    if (mqttTLSClient.IsConnected)
                    {
                        await mqttTLSClient.UnsubscribeAsync(unSubscribeOptions);
                        await mqttTLSClient.SubscribeAsync(subscribeOptions);
                    }
                    else
                    {
                        if (mqttInfo == null)
                        {
                            throw SimicasClientException.SIMICAS_EXCEPTION.MqttSubscribeFail;
                        }
                        await InitMqttTLSClient(mqttInfo);
                        await mqttTLSClient.UnsubscribeAsync(unSubscribeOptions);
                        await mqttTLSClient.SubscribeAsync(subscribeOptions);
                    }
                }
                else if (!isMqttClientTlsProtocol)
                {
                    if (mqttClient.IsConnected)
                    {
                        await mqttClient.UnsubscribeAsync(unSubscribeOptions);
                        await mqttClient.SubscribeAsync(subscribeOptions);
                    }
                    else
                    {
                        if (mqttInfo == null)
                        {
                            throw SimicasClientException.SIMICAS_EXCEPTION.MqttSubscribeFail;
                        }
                        await InitMqttClient(mqttInfo);
                        await mqttClient.UnsubscribeAsync(unSubscribeOptions);
                        await mqttClient.SubscribeAsync(subscribeOptions);
                    }
                }
                // The tracked lists are appended only after the broker calls succeed, and
                // duplicates are not removed.
                oldSyncDeviceCodes = oldSyncDeviceCodes??new List<string>() ;
                oldSyncDeviceCodes.AddRange(deviceCodes);
                oldResponseDeviceCodes = oldResponseDeviceCodes??new List<string>();
                oldResponseDeviceCodes.AddRange(deviceCodes);
            }
            catch (Exception mqttServer)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            finally
            {
                appendSubscribeConcurrentLimiter.Release();
            }
        }

        /// <summary>
        /// Makes the subscribed device set equal to the given codes: it subscribes codes not yet
        /// tracked, unsubscribes tracked codes missing from the new set, and then stores the new
        /// set. Example: tracked {A, B} and input {B, C, C, ""} reduce to {B, C}; C is subscribed,
        /// A is unsubscribed, B is left alone, and both tracked lists become {B, C}.
        /// </summary>
        internal static async Task ReplaceSubscribe(List<string> deviceCodes)
        {
            if (CommonExtension.IsEmpty<string>(deviceCodes))
            {
                return;
            }
            await replaceSubscribeConcurrentLimiter.WaitAsync();
            try
            {
                // Removes duplicates and null or empty codes first, so a list of only empty codes
                // unsubscribes every tracked code.
                deviceCodes = (from dc in deviceCodes.Distinct()
                               where !string.IsNullOrEmpty(dc)
                               select dc).ToList();
                // Round-trips the list through DataContractSerializer to get an independent copy.
                // The copy stays the full desired set while deviceCodes is narrowed to the
                // additions below.
                using (MemoryStream ms = new MemoryStream())
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<string>));
                    serializer.WriteObject(ms, deviceCodes);
                    ms.Position = 0L;
                    object deepCopyObject = serializer.ReadObject(ms);
                    if (deepCopyObject == null)
                    {
                        return;
                    }
                    List<string> deviceCodesCopy = (List<string>)deepCopyObject;
                    // From here deviceCodes holds only the codes found in neither tracked list,
                    // that is, the ones to subscribe.
                    deviceCodes = (from dc in deviceCodes
                                   where !oldResponseDeviceCodes.Contains(dc) && !oldSyncDeviceCodes.Contains(dc)
                                   select dc).ToList();
                    List<string> unSubscribeRequestCodes = new List<string>();
                    List<string> unSubscribeResponseCodes = new List<string>();
                    if (deviceCodesCopy != null)
                    {
                        // Tracked codes absent from the new set. Sync and device-state
                        // unsubscriptions use the sync list; response unsubscriptions use the
                        // response list.
                        unSubscribeRequestCodes = (from dc in oldSyncDeviceCodes
                                                   where !deviceCodesCopy.Contains(dc)
                                                   select dc).ToList();
                        unSubscribeResponseCodes = (from dc in oldResponseDeviceCodes
                                                    where !deviceCodesCopy.Contains(dc)
                                                    select dc).ToList();
                    }
                    MqttClientSubscribeOptions subscribeOptions = new MqttClientSubscribeOptions();
                    MqttClientUnsubscribeOptions unSubscribeOptions = new MqttClientUnsubscribeOptions();
                    List<MqttTopicFilter> syncSubscribeTopic = SimicasMQTTExtension.GenerateSimicasSyncSubscribeTopic(deviceCodes);
                    List<MqttTopicFilter> responseSubscribeTopic = SimicasMQTTExtension.GenerateSimicasResponseSubscribeTopic(deviceCodes);
                    List<MqttTopicFilter> deviceStateSubscribeTopic = SimicasMQTTExtension.GenerateSimicasDeviceStateSubscribeTopic(deviceCodes);
                    // The account-kicked topic for the current source user and the ping topic are
                    // added to every subscribe and every unsubscribe. Because the unsubscribe runs
                    // first, both end up subscribed again, and IsMqttAlive relies on the ping
                    // subscription.
                    MqttTopicFilter accountKickedSubScribe = SimicasMQTTExtension.GenerateSimicasAccountKickedSubscribeTopic(SimicasHttpClient.SourceUser);


                    MqttTopicFilter pingFilter = new MqttTopicFilterBuilder().WithTopic("RDA-TEST-PING").WithAtLeastOnceQoS().Build();
                    subscribeOptions.TopicFilters = syncSubscribeTopic.Concat(responseSubscribeTopic).Concat(deviceStateSubscribeTopic).ToList();
                    subscribeOptions.TopicFilters.Add(accountKickedSubScribe);
                    subscribeOptions.TopicFilters.Add(pingFilter);
                    unSubscribeOptions.TopicFilters = SimicasMQTTExtension.GenerateSimicasSyncUnSubscribeTopic(unSubscribeRequestCodes);
                    unSubscribeOptions.TopicFilters.AddRange(SimicasMQTTExtension.GenerateSimicasResponseUnSubscribeTopic(unSubscribeResponseCodes));
                    unSubscribeOptions.TopicFilters.AddRange(SimicasMQTTExtension.GenerateSimicasDeviceStateUnSubscribeTopic(unSubscribeRequestCodes));
                    unSubscribeOptions.TopicFilters.Add(SimicasMQTTExtension.GenerateSimicasAccountKickedUnSubscribeTopic(SimicasHttpClient.SourceUser));
                    unSubscribeOptions.TopicFilters.Add("RDA-TEST-PING");
                    // Same unsubscribe-then-subscribe order on whichever client is active,
                    // reconnecting first when it is down and throwing MqttSubscribeFail, rewrapped
                    // below, when no connection info is stored.
                    if (isMqttClientTlsProtocol)
                    {
                        if (mqttTLSClient.IsConnected)
                        {
                            if (unSubscribeOptions != null && unSubscribeOptions.TopicFilters != null && unSubscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttTLSClient.UnsubscribeAsync(unSubscribeOptions);
                            }
                            if (subscribeOptions != null && subscribeOptions.TopicFilters != null && subscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttTLSClient.SubscribeAsync(subscribeOptions);
                            }
                        }
                        else
                        {
                            if (mqttInfo == null)
                            {
                                throw SimicasClientException.SIMICAS_EXCEPTION.MqttSubscribeFail;
                            }
                            await InitMqttTLSClient(mqttInfo);
                            if (unSubscribeOptions != null && unSubscribeOptions.TopicFilters != null && unSubscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttTLSClient.UnsubscribeAsync(unSubscribeOptions);
                            }
                            if (subscribeOptions != null && subscribeOptions.TopicFilters != null && subscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttTLSClient.SubscribeAsync(subscribeOptions);
                            }
                        }
                    }
                    else if (!isMqttClientTlsProtocol)
                    {
                        if (mqttClient.IsConnected)
                        {
                            if (unSubscribeOptions != null && unSubscribeOptions.TopicFilters != null && unSubscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttClient.UnsubscribeAsync(unSubscribeOptions);
                            }
                            if (subscribeOptions != null && subscribeOptions.TopicFilters != null && subscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttClient.SubscribeAsync(subscribeOptions);
                            }
                        }
                        else
                        {
                            if (mqttInfo == null)
                            {
                                throw SimicasClientException.SIMICAS_EXCEPTION.MqttSubscribeFail;
                            }
                            await InitMqttClient(mqttInfo);
                            if (unSubscribeOptions != null && unSubscribeOptions.TopicFilters != null && unSubscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttClient.UnsubscribeAsync(unSubscribeOptions);
                            }
                            if (subscribeOptions != null && subscribeOptions.TopicFilters != null && subscribeOptions.TopicFilters.Count > 0)
                            {
                                await mqttClient.SubscribeAsync(subscribeOptions);
                            }
                        }
                    }
                    // Both tracked fields are set to the same copied list instance, and only after
                    // every broker call succeeded. On any failure they keep their old values.
                    oldSyncDeviceCodes = deviceCodesCopy ?? new List<string>();
                    oldResponseDeviceCodes = deviceCodesCopy ?? new List<string>();
                }
            }
            catch (Exception mqttServer)
            {
                throw SimicasClientException.SIMICAS_EXCEPTION.MqttServerFail;
            }
            finally
            {
                replaceSubscribeConcurrentLimiter.Release();
            }
        }

        /// <summary>
        /// Receive callback for both clients. It marks the connection alive, drops ping messages
        /// and repeated non-sync payloads, and parses the payload as JSON. Messages with a
        /// commandId must carry a registered id not handled before and go to the handlers for that
        /// command's type; other messages go to handlers keyed by the topic's last segment.
        /// Handlers run synchronously, and any returned task is already completed.
        /// </summary>
        private static Task RecvMqttMsg(MqttApplicationMessageReceivedEventArgs arg)
        {
            if (currentExceptionOccruerCount != 0)
            {
                currentExceptionOccruerCount = 0u;
            }
            bool isControlMsg = false;
            long eventTime = 0L;
            string commandType = string.Empty;
            uint commandId = 0u;
            canRecvMsgFromServer = true;
            string payload = Encoding.UTF8.GetString(arg.ApplicationMessage.Payload);
            // By operator precedence this reads as (non-sync and already seen) or ping topic. Sync
            // messages are never deduplicated by payload, and the alive flag above is set even for
            // the ping.
            if (SimicasMQTTExtension.IsNotSyncMsg(arg) && historyPayloadQueue.Contains(payload)|| string.Equals("RDA-TEST-PING",arg.ApplicationMessage.Topic))
            {
                return Task.CompletedTask;
            }
            // Bounded window of 1024: at the limit, the oldest payload is dropped before the new
            // one is added.
            if (SimicasMQTTExtension.IsNotSyncMsg(arg) && historyPayloadQueue.Count < 1024)
            {
                historyPayloadQueue.Enqueue(payload);
            }
            else if (SimicasMQTTExtension.IsNotSyncMsg(arg) && historyPayloadQueue.Count >= 1024)
            {
                historyPayloadQueue.TryDequeue(out var _);
                historyPayloadQueue.Enqueue(payload);
            }

            LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Info, $"topic:{arg.ApplicationMessage.Topic}");
            LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Info, $"recv mqtt msg:{payload}");
            using JsonDocument doc = JsonDocument.Parse(payload);
            JsonElement rootElement = doc.RootElement;
            // Only the presence of a commandId property picks the control path, and that choice
            // decides which validity check runs next.
            isControlMsg = rootElement.TryGetProperty("commandId", out var commandIdElem);
            if (isControlMsg && SimicasMQTTExtension.IsInValidControlMsg(arg))
            {
                return Task.CompletedTask;
            }
            if (!isControlMsg && SimicasMQTTExtension.IsInValidNoControlMsg(arg))
            {
                return Task.CompletedTask;
            }
            rootElement = doc.RootElement;
            // The event time comes from eventTime, falling back to timestamp when eventTime is
            // absent.
            if (!rootElement.TryGetProperty("eventTime", out var eventTimeElem))
            {
                rootElement = doc.RootElement;
                rootElement.TryGetProperty("timestamp", out eventTimeElem);
            }
            // A command id missing from idCommandMap is dropped before any history bookkeeping.
            if (isControlMsg && !idCommandMap.ContainsKey(commandIdElem.GetUInt32()))
            {
                return Task.CompletedTask;
            }
            if (isControlMsg)
            {
                commandId = commandIdElem.GetUInt32();
                if (!triggerMap.ContainsKey(commandId) || !idCommandMap.ContainsKey(commandId))
                {
                    return Task.CompletedTask;
                }
                commandType = idCommandMap[commandId];
                // Records the id in a window of 4096, dropping the oldest at the limit. An id
                // already in the window means that response was handled, so the repeat is
                // discarded.
                if (!historyCommandIdQueue.Contains(commandId)) 
                {
                    if (historyCommandIdQueue.Count < 4096)
                    {
                        historyCommandIdQueue.Enqueue(commandId);
                    }
                    else
                    {
                        historyCommandIdQueue.TryDequeue(out var _);
                        historyCommandIdQueue.Enqueue(commandId);
                    }
                }
                else
                {
                    return Task.CompletedTask;
                }

            }
            // A zero event time skips the out-of-date check for this message on both paths.
            eventTime = eventTimeElem.GetInt64();
            if (!isControlMsg)
            {
                try
                {
                    // With the drop flag on, a message not newer than the last accepted one is
                    // discarded. Example: last accepted 1000; an incoming 1000 or 900 is dropped,
                    // while 1001 is accepted and becomes the new mark.
                    if(needDropOutOfDateSimicasNoControlMqttMsg && eventTime != 0L && syncEventTimeLast >= eventTime)
                    {
                        return Task.CompletedTask;
                    }
                    if(needDropOutOfDateSimicasNoControlMqttMsg && eventTime != 0L)
                    {
                        syncEventTimeLast = eventTime;
                    }
                    // The dispatch key is the topic's last segment. A key with no registered list
                    // throws from the indexer, and the outer catch below counts and swallows that.
                    List<Action<MqttApplicationMessageReceivedEventArgs>> noControlHandlers = simicasNoControlMqttMessageDispatcher[SimicasMQTTExtension.TopicLastPart(arg)];
                    if (noControlHandlers == null || noControlHandlers.Count == 0)
                    {
                        return Task.CompletedTask;
                    }
                    foreach (Action<MqttApplicationMessageReceivedEventArgs> t in noControlHandlers)
                    {
                        try
                        {
                            if (t != null)
                            {
                                t(arg);
                            }
                        }
                        catch (Exception mqttMsgProcessFail)
                        {
                            // With the current flags, a failing handler increments the counter and
                            // the loop goes on. Once ten failures have been counted in this
                            // message, the next one resets the counter and throws to the outer
                            // catch.
                            if (!needIgnoreMultiHandlerExecuteExceptionWhenExecuteHandlers)
                            {
                                if (!needIgnoreSingleHandlerExecuteExceptionWhenExecuteHandlers)
                                {
                                    throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                                }
                                if (currentExceptionOccruerCount < maxExceptionOccruerCount)
                                {
                                    currentExceptionOccruerCount++;
                                    continue;
                                }
                                currentExceptionOccruerCount = 0u;
                                throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                            }
                        }
                    }
                    currentExceptionOccruerCount = 0u;
                    return Task.CompletedTask;
                }
                catch (Exception mqttMsgProcessFail)
                {
                    // With the current flags this catch never rethrows. A throw from the inner
                    // loop arrives with the counter just reset to zero, below the limit, so it is
                    // counted once and the message ends normally.
                    if (!needIgnoreMultiHandlerExecuteExceptionWhenExecuteHandlers)
                    {
                        if (!needIgnoreSingleHandlerExecuteExceptionWhenExecuteHandlers)
                        {
                            throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                        }
                        if (currentExceptionOccruerCount >= maxExceptionOccruerCount)
                        {
                            currentExceptionOccruerCount = 0u;
                            throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                        }
                        currentExceptionOccruerCount++;
                    }
                    return Task.CompletedTask;
                }
            }
            // Only control messages reach this point, because every non-control branch above
            // returns. A non-empty command type is dispatched here; the code after this block
            // handles an empty one the same way, using the empty key.
            if (!"".Equals(commandType))
            {
                if (needDropOutOfDateSimicasControlMqttMsg && eventTime != 0L && commandEventTimeLast >= eventTime)
                {
                    return Task.CompletedTask;
                }
                if (needDropOutOfDateSimicasControlMqttMsg && eventTime != 0L)
                {
                    commandEventTimeLast = eventTime;
                }
                // Unlike the non-control path, this lookup and the rethrows below are not wrapped
                // in an outer catch, so a missing key or the eleventh handler failure propagates
                // out of the receive callback.
                List<Action<MqttApplicationMessageReceivedEventArgs>> handlers = simicasControlMqttMessageHandlers[commandType];
                if (handlers == null || handlers.Count == 0)
                {
                    return Task.CompletedTask;
                }
                // Handlers run in registration order, and a null entry is skipped.
                for (int i = 0; i < handlers.Count; i++)
                {
                    try
                    {
                        handlers[i]?.Invoke(arg);
                    }
                    catch (Exception mqttMsgProcessFail)
                    {
                        if (!needIgnoreMultiHandlerExecuteExceptionWhenExecuteHandlers)
                        {
                            if (!needIgnoreSingleHandlerExecuteExceptionWhenExecuteHandlers)
                            {
                                throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                            }
                            if (currentExceptionOccruerCount < maxExceptionOccruerCount)
                            {
                                currentExceptionOccruerCount++;
                                continue;
                            }
                            currentExceptionOccruerCount = 0u;
                            throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                        }
                    }
                }
                currentExceptionOccruerCount = 0u;
                return Task.CompletedTask;
            }
            // Empty command type: the same drop check and dispatch as above with the empty string
            // as the handler key. Here the counter is not reset after the loop.
            if (needDropOutOfDateSimicasControlMqttMsg && eventTime != 0L && commandEventTimeLast >= eventTime)
            {
                return Task.CompletedTask;
            }
            if (needDropOutOfDateSimicasControlMqttMsg && eventTime != 0L)
            {
                commandEventTimeLast = eventTime;
            }
            List<Action<MqttApplicationMessageReceivedEventArgs>> controlHandlers = simicasControlMqttMessageHandlers[commandType];
            if (controlHandlers == null || controlHandlers.Count == 0)
            {
                return Task.CompletedTask;
            }
            for (int j = 0; j < controlHandlers.Count; j++)
            {
                try
                {
                    if (controlHandlers[j] != null)
                    {
                        controlHandlers[j](arg);
                    }
                }
                catch (Exception mqttMsgProcessFail)
                {
                    if (!needIgnoreMultiHandlerExecuteExceptionWhenExecuteHandlers)
                    {
                        if (!needIgnoreSingleHandlerExecuteExceptionWhenExecuteHandlers)
                        {
                            throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                        }
                        if (currentExceptionOccruerCount < maxExceptionOccruerCount)
                        {
                            currentExceptionOccruerCount++;
                            continue;
                        }
                        currentExceptionOccruerCount = 0u;
                        throw SimicasClientException.SIMICAS_EXCEPTION.MqttMsgProcessFail;
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the built-in "sync" handler. It does nothing without DeviceRefreshEvent
        /// subscribers. Otherwise it reads the device, VPN, LAN and equipment fields from the
        /// payload, decides whether the local tap IP must be reallocated for the device's LAN, and
        /// raises the event with a refresh model.
        /// </summary>
        private static Action<MqttApplicationMessageReceivedEventArgs> HandleDeviceRefresh()
        {
            return delegate (MqttApplicationMessageReceivedEventArgs arg)
            {
                if (SimicasMqttClient.DeviceRefreshEvent != null)
                {
                    using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(arg.ApplicationMessage.Payload));
                    doc.RootElement.TryGetProperty("eventTime", out var eventTimeElem);
                    doc.RootElement.TryGetProperty("deviceCode", out var deviceCodeElem);
                    doc.RootElement.TryGetProperty("vpnInstanceId", out var vpnInstanceIdElem);
                    doc.RootElement.TryGetProperty("vpnState", out var vpnStateElem);
                    doc.RootElement.TryGetProperty("productKey", out var productKeyElem);
                    doc.RootElement.TryGetProperty("lan", out var lanElem);
                    doc.RootElement.TryGetProperty("deviceName", out var deviceNameElem);
                    doc.RootElement.TryGetProperty("deviceVersion", out var deviceVersionElem);
                    // Missing properties leave default JsonElements. ToString on those gives an
                    // empty string, while the GetString, GetBoolean and GetInt64 calls below need
                    // the property to be present.
                    lanElem.TryGetProperty("ip", out var lanIp);
                    lanElem.TryGetProperty("mask", out var lanMask);
                    lanElem.TryGetProperty("gateway", out var lanGateway);
                    JsonElement plc1Ip = default(JsonElement);
                    JsonElement plc2Ip = default(JsonElement);
                    JsonElement plc3Ip = default(JsonElement);
                    JsonElement plc4Ip = default(JsonElement);
                    // Scans the equipment array for ids plc1 to plc4 and keeps each one's ip
                    // element. A later entry with the same id overwrites an earlier one, and an
                    // absent id leaves the default element.
                    doc.RootElement.TryGetProperty("equipments", out var equipmentsElem);
                    foreach (JsonElement item in equipmentsElem.EnumerateArray())
                    {
                        item.TryGetProperty("id", out var idElem);
                        if ("plc1".Equals(idElem.GetString()))
                        {
                            item.TryGetProperty("ip", out plc1Ip);
                            continue;
                        }
                        if ("plc2".Equals(idElem.GetString()))
                        {
                            item.TryGetProperty("ip", out plc2Ip);
                            continue;
                        }
                        if ("plc3".Equals(idElem.GetString()))
                        {
                            item.TryGetProperty("ip", out plc3Ip);
                            continue;
                        }
                        if (!"plc4".Equals(idElem.GetString()))
                        {
                            continue;
                        }
                        item.TryGetProperty("ip", out plc4Ip);
                    }
                    string localTapIp = string.Empty;
                    bool? netPanelIpValid = null;
                    // When reallocation is needed, the callback blocks on two thread-pool tasks in
                    // turn. First FindAndSetTapIp picks a tap IP from the LAN and PLC addresses;
                    // then netPanelIpValid gets the negation of IsIpConnectionValid for the LAN
                    // IP. Otherwise the current tap IP is reused and netPanelIpValid stays null.
                    if (SimicasVPNClientExtension.NeedReAllocateIp(OpenVPNClient.Instance.TapIp, lanIp.GetString(), deviceCodeElem.GetString(), lanMask.GetString()))
                    {
                        localTapIp = Task.Run<string>(() => OpenVPNClient.Instance.FindAndSetTapIp(lanIp.GetString(), lanMask.GetString(), lanGateway.GetString(), plc1Ip.ToString(), plc2Ip.ToString(), plc3Ip.ToString(), plc4Ip.ToString(), false)).Result;
                        netPanelIpValid = !Task.Run<bool>(() => SmartLinePanelHttpClientExtension.IsIpConnectionValid(lanIp.GetString())).Result;
                    }
                    else
                    {
                        localTapIp = OpenVPNClient.Instance.TapIp;
                    }
                    // eventTime is read as Unix milliseconds and converted to the offset-zero
                    // DateTime; for example, 1000 becomes one second after the Unix epoch.
                    DeviceRefreshModel refreshModel = new DeviceRefreshModel(DateTimeOffset.FromUnixTimeMilliseconds(eventTimeElem.GetInt64())
                        .DateTime, deviceCodeElem.GetString(), vpnInstanceIdElem.GetString(), vpnStateElem.GetBoolean(),
                        productKeyElem.GetString(), netPanelIpValid, localTapIp, lanIp.GetString(),
                        lanMask.GetString(), lanGateway.GetString(), plc1Ip.ToString(), "0.0.0.0",
                        "0.0.0.0",
                        plc2Ip.ToString(), "0.0.0.0", "0.0.0.0", plc3Ip.ToString(), "0.0.0.0", "0.0.0.0",
                        plc4Ip.ToString(), "0.0.0.0", "0.0.0.0", deviceNameElem.ToString(),
                        deviceVersionElem.ToString());
                    // The model holds only strings, booleans and a DateTime, so the document can
                    // be released before the event runs its subscribers.
                    doc.Dispose();
                    SimicasMqttClient.DeviceRefreshEvent?.Invoke(refreshModel);
                }
            };
        }
    }
}
