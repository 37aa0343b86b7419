// Stand-in for the SIMICAS remote-access platform, for machines without it: the HTTP API that RdaClient calls,
// the MQTT broker it names (MQTTnet.Server) and the devices of its data, which answer over MQTT as a device would.
// Users, VPN servers, projects and devices come from platform.json; nothing reaches a real device or VPN.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace Stubs
{
    public sealed class SimicasPlatform : IAsyncDisposable
    {
        private const string API = "/open/api/v3/saas/pc/vpn/";
        // a reply without data leaves "embedded" out
        private static readonly JsonSerializerOptions REPLY_OPTIONS = new(JsonSerializerOptions.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        private readonly PlatformData data;
        private readonly int mqttPort;
        private readonly ConcurrentDictionary<string, Session> sessions = new();
        private readonly byte[] tokenSecret = RandomNumberGenerator.GetBytes(32);
        private readonly string caPem;
        private WebApplication web;
        private MqttServer broker;

        private SimicasPlatform(PlatformData data, int mqttPort)
        {
            this.data = data;
            this.mqttPort = mqttPort;
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=SIMICAS stand-in VPN CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            caPem = ca.ExportCertificatePem();
        }

        public PlatformData Data => data;

        public static async Task<SimicasPlatform> StartAsync(int httpPort, int mqttPort, string dataFile = null)
        {
            var json = await File.ReadAllTextAsync(dataFile ?? Path.Combine(AppContext.BaseDirectory, "platform.json"));
            var platform = new SimicasPlatform(JsonSerializer.Deserialize<PlatformData>(json, JsonSerializerOptions.Web), mqttPort);
            await platform.StartBrokerAsync();
            await platform.StartWebAsync(httpPort);
            return platform;
        }

        public Task WaitForShutdownAsync() => web.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await web.StopAsync();
            await broker.StopAsync();
            broker.Dispose();
        }

        private async Task StartBrokerAsync()
        {
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(mqttPort).Build();
            broker = new MqttServerFactory().CreateMqttServer(options);
            broker.ValidatingConnectionAsync += e =>
            {
                if (e.UserName != data.BrokerUser || e.Password != data.BrokerPassword)
                {
                    e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                }
                return Task.CompletedTask;
            };
            broker.InterceptingPublishAsync += e =>
            {
                // simicas/{deviceCode}/command/request: a command to a device
                var parts = e.ApplicationMessage.Topic.Split('/');
                var device = data.Devices.FirstOrDefault(d => parts.Length == 4 && parts[1] == d.DeviceCode && parts[3] == "request");
                if (device != null)
                {
                    var command = JsonDocument.Parse(Encoding.UTF8.GetString(e.ApplicationMessage.Payload)).RootElement;
                    _ = AnswerCommandAsync(device, command.GetProperty("commandId").GetUInt32(), command.GetProperty("commandType").GetString());
                }
                return Task.CompletedTask;
            };
            await broker.StartAsync();
        }

        private async Task AnswerCommandAsync(DeviceData device, uint commandId, string commandType)
        {
            await Task.Delay(100); // a device answers over the network
            if (commandType == "1")
            {
                await PublishAsync($"simicas/{device.DeviceCode}/command/response", new
                {
                    commandId, device.DeviceCode, device.DeviceName, device.DeviceVersion, device.ProductKey, eventTime = Now,
                    data = new { device.VpnState, device.VpnInstanceId, device.SourceUser, device.Lan, equipments = Equipments(device) }
                });
            }
            else if (commandType == "2")
            {
                await SetVpnAsync(device, false, null, null);
            }
        }

        private async Task SetVpnAsync(DeviceData device, bool on, string instanceId, string user)
        {
            device.VpnState = on;
            device.VpnInstanceId = instanceId;
            device.SourceUser = user;
            await PublishAsync($"simicas/{device.DeviceCode}/vpn/sync", new
            {
                eventTime = Now, device.DeviceCode, device.VpnInstanceId, device.VpnState, device.ProductKey,
                device.DeviceName, device.DeviceVersion, device.Lan, equipments = Equipments(device)
            });
        }

        private static object[] Equipments(DeviceData device) => device.Plcs.Select((ip, i) => new { id = $"plc{i + 1}", ip }).ToArray();

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private Task PublishAsync(string topic, object payload)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(JsonSerializer.Serialize(payload, JsonSerializerOptions.Web))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build();
            return broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "simicas-platform" });
        }

        private async Task StartWebAsync(int httpPort)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
            web = builder.Build();
            web.MapGet("/", () => "SIMICAS platform stand-in");
            web.MapPost(API + "login", Login);
            web.MapGet(API + "list", () => Reply(data.VpnServers));
            web.MapGet(API + "projects", (HttpRequest r) => Authorized(r, s => Reply(data.Projects)));
            web.MapGet(API + "devices", (HttpRequest r, int page, int size, string deviceNameOrCode, string customerId, string projectId) => Authorized(r, s =>
                Reply(new
                {
                    records = data.Devices
                        .Where(d => string.IsNullOrEmpty(deviceNameOrCode) || d.DeviceCode.Contains(deviceNameOrCode, StringComparison.OrdinalIgnoreCase) || d.DeviceName.Contains(deviceNameOrCode, StringComparison.OrdinalIgnoreCase))
                        .Where(d => string.IsNullOrEmpty(customerId) || d.CustomerId == customerId)
                        .Where(d => string.IsNullOrEmpty(projectId) || d.ProjectId == projectId)
                        .Skip(page * size).Take(size).Select(d => new { d.DeviceCode, d.DeviceName, d.VpnState })
                })));
            web.MapGet(API + "configuration/mqtt", (HttpRequest r) => Authorized(r, s =>
                Reply(new { protocol = "tcp", host = "127.0.0.1", port = mqttPort, userName = data.BrokerUser, password = data.BrokerPassword, certificate = "" })));
            web.MapPost(API + "connect", (HttpRequest r, DeviceRequest body) => Authorized(r, async s =>
            {
                var device = data.Devices.FirstOrDefault(d => d.DeviceCode == body.DeviceCode);
                if (device == null)
                {
                    return Reply(null, 41001, "device not exist");
                }
                if (!data.VpnServers.Any(v => v.InstanceId == body.InstanceId))
                {
                    return Reply(null, 80003, "vpn instance not exist");
                }
                await SetVpnAsync(device, true, body.InstanceId, s.UserName);
                return Reply(new
                {
                    userName = $"vpn-{device.DeviceCode.ToLowerInvariant()}",
                    password = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
                    content = $"client\ndev tap\nproto udp\nremote 127.0.0.1 1194\nauth-user-pass /etc/openvpn/client/up\n<ca>\n{caPem}</ca>\n"
                });
            }));
            web.MapPost(API + "disconnect", (HttpRequest r, DeviceRequest body) => Authorized(r, async s =>
            {
                var device = data.Devices.FirstOrDefault(d => d.DeviceCode == body.DeviceCode);
                if (device == null)
                {
                    return Reply(false, 41001, "device not exist");
                }
                await SetVpnAsync(device, false, null, null);
                return Reply(true);
            }));
            web.MapPost(API + "logout", (HttpRequest r) => Authorized(r, s =>
            {
                s.Ended = true;
                return Reply(true);
            }));
            await web.StartAsync();
        }

        private async Task<IResult> Login(LoginRequest body)
        {
            string userName = Decrypt(body.UserName), password = Decrypt(body.Password);
            var user = data.Users.FirstOrDefault(u => u.UserName == userName);
            if (user == null || user.Password != password)
            {
                return Reply(null, 22501, "username or password is incorrect");
            }
            var live = sessions.Values.Where(s => s.UserName == userName && s.IsLive).ToList();
            if (live.Count > 0 && !body.Force)
            {
                return Reply(null, 22503, "user logged in already");
            }
            foreach (var session in live)
            {
                session.Kicked = true;
                await PublishAsync($"simicas/pc/account/{userName}/kicked", new { userName, eventTime = Now });
            }
            var token = Jwt(userName, user.TokenSeconds);
            sessions[token] = new Session { UserName = userName, Expires = DateTime.UtcNow.AddSeconds(user.TokenSeconds) };
            return Reply(token);
        }

        private string Decrypt(string cipherText)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = Encoding.UTF8.GetBytes(data.LoginKey);
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), Encoding.UTF8.GetBytes(data.LoginVector)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string Jwt(string userName, int tokenSeconds)
        {
            string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
            var unsigned = $"{Part(new { alg = "HS256", typ = "JWT" })}.{Part(new { sub = userName, du = tokenSeconds.ToString(), jti = Guid.NewGuid() })}";
            return $"{unsigned}.{Base64Url.EncodeToString(HMACSHA256.HashData(tokenSecret, Encoding.ASCII.GetBytes(unsigned)))}";
        }

        private Task<IResult> Authorized(HttpRequest request, Func<Session, IResult> handle) => Authorized(request, s => Task.FromResult(handle(s)));

        private async Task<IResult> Authorized(HttpRequest request, Func<Session, Task<IResult>> handle)
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (!sessions.TryGetValue(token, out var session) || session.Ended || session.Expires < DateTime.UtcNow)
            {
                return Reply(null, 0, "token invalid or expired", StatusCodes.Status401Unauthorized);
            }
            if (session.Kicked)
            {
                return Reply(null, 0, "account logged in on another client", 420);
            }
            return await handle(session);
        }

        private static IResult Reply(object embedded, int errorCode = 0, string message = "success", int status = StatusCodes.Status200OK)
        {
            return Results.Json(new { code = status, errorCode, message, embedded }, REPLY_OPTIONS, statusCode: status);
        }

        private sealed class Session
        {
            public string UserName;
            public DateTime Expires;
            public bool Kicked;
            public bool Ended;
            public bool IsLive => !Kicked && !Ended && Expires > DateTime.UtcNow;
        }

        private sealed record LoginRequest(string UserName, string Password, bool Force);

        private sealed record DeviceRequest(string DeviceCode, string InstanceId);
    }

    public sealed class PlatformData
    {
        public string LoginKey { get; set; }
        public string LoginVector { get; set; }
        public string BrokerUser { get; set; }
        public string BrokerPassword { get; set; }
        public List<UserData> Users { get; set; }
        public List<VpnServerData> VpnServers { get; set; }
        public List<ProjectData> Projects { get; set; }
        public List<DeviceData> Devices { get; set; }
    }

    public sealed record UserData(string UserName, string Password, int TokenSeconds);

    public sealed record VpnServerData(string InstanceId, string InstanceName);

    public sealed record ProjectData(string CustomerId, string CustomerName, string ProjectId, string ProjectName);

    public sealed record LanData(string Ip, string Mask, string Gateway);

    public sealed class DeviceData
    {
        public string DeviceCode { get; set; }
        public string DeviceName { get; set; }
        public string CustomerId { get; set; }
        public string ProjectId { get; set; }
        public string ProductKey { get; set; }
        public string DeviceVersion { get; set; }
        public LanData Lan { get; set; }
        public string[] Plcs { get; set; }
        public bool VpnState { get; set; }
        public string VpnInstanceId { get; set; }
        public string SourceUser { get; set; }
    }
}
