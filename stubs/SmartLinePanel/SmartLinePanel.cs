// Stand-in for an HMI panel's transfer server (a device), for machines without one: HTTPS on port 5001 with a
// certificate that the given CA issues for its address at start, and the login of TransferClient: GET /login
// hands out a loginID, POST /login checks the user of panel.json and SHA_512(SHA_512(password) + loginID).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Stubs
{
    public sealed class SmartLinePanel : IAsyncDisposable
    {
        public const int PORT = 5001;
        private const int LOGIN_SUCCESSFUL = 1106, LOGIN_ERROR = 1214, LOGIN_LOCKED = 1216;

        private readonly PanelSettings settings;
        private readonly ConcurrentDictionary<string, bool> loginIds = new();
        private readonly object loginLock = new();
        private int wrongTries;
        private DateTime lockedUntil = DateTime.MinValue;
        private WebApplication web;

        private SmartLinePanel(PanelSettings settings)
        {
            this.settings = settings;
        }

        public static async Task<SmartLinePanel> StartAsync(IPAddress address, X509Certificate2 issuer, string settingsFile = null)
        {
            var json = await File.ReadAllTextAsync(settingsFile ?? Path.Combine(AppContext.BaseDirectory, "panel.json"));
            var panel = new SmartLinePanel(JsonSerializer.Deserialize<PanelSettings>(json, JsonSerializerOptions.Web));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = Issue(issuer, address);
            builder.WebHost.ConfigureKestrel(k => k.Listen(address, PORT, o => o.UseHttps(certificate)));
            panel.web = builder.Build();
            panel.web.MapGet("/login", panel.NewLoginId);
            panel.web.MapPost("/login", panel.Login);
            await panel.web.StartAsync();
            return panel;
        }

        public Task WaitForShutdownAsync() => web.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await web.StopAsync();
        }

        private static X509Certificate2 Issue(X509Certificate2 issuer, IPAddress address)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest($"CN={address}", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(address);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5) > issuer.NotBefore ? DateTimeOffset.UtcNow.AddMinutes(-5) : issuer.NotBefore;
            var notAfter = DateTimeOffset.UtcNow.AddDays(30) < issuer.NotAfter ? DateTimeOffset.UtcNow.AddDays(30) : issuer.NotAfter;
            using var certificate = request.Create(issuer, notBefore, notAfter, RandomNumberGenerator.GetBytes(8));
            return certificate.CopyWithPrivateKey(key);
        }

        private IResult NewLoginId()
        {
            var loginId = Guid.NewGuid().ToString("N");
            loginIds[loginId] = true;
            return Results.Json(new { loginID = loginId });
        }

        private IResult Login(LoginRequest body)
        {
            lock (loginLock)
            {
                if (lockedUntil > DateTime.UtcNow)
                {
                    return Locked();
                }
                var expected = Sha512(Sha512(settings.Password) + body.LoginID);
                if (body.LoginID != null && loginIds.TryRemove(body.LoginID, out _) && body.Username == settings.UserName && expected == body.Password)
                {
                    wrongTries = 0;
                    return Progress(LOGIN_SUCCESSFUL, "LOGIN_SUCCESSFUL", "", StatusCodes.Status200OK);
                }
                if (++wrongTries >= settings.MaxTries)
                {
                    wrongTries = 0;
                    lockedUntil = DateTime.UtcNow.AddSeconds(settings.LockSeconds);
                    return Locked();
                }
                return Progress(LOGIN_ERROR, "LOGIN_ERROR", "", StatusCodes.Status401Unauthorized);
            }
        }

        private IResult Locked()
        {
            var lockTime = (int)Math.Ceiling((lockedUntil - DateTime.UtcNow).TotalSeconds);
            return Progress(LOGIN_LOCKED, "LOGIN_LOCKED", new { LockTime = lockTime }, StatusCodes.Status403Forbidden);
        }

        private static IResult Progress(int code, string message, object value, int status)
        {
            return Results.Json(new { code, message, value, percent = 0 }, JsonSerializerOptions.Default, statusCode: status);
        }

        private static string Sha512(string text) => Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(text)));

        private sealed record LoginRequest(string Username, string Password, string LoginID);

        private sealed record PanelSettings(string UserName, string Password, int MaxTries, int LockSeconds);
    }
}
