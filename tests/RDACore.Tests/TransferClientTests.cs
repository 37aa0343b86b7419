using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Siemens.Welrator.Hmi.RDA.RDACore.Transfer;
using Stubs;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    /// <summary>
    /// Panels issued by the test CA, which the user's Root store trusts while the tests run, and one that it does not trust
    /// </summary>
    public sealed class PanelFixture : IAsyncLifetime
    {
        public const string PANEL = "127.0.0.1", LOCKING_PANEL = "127.0.0.3", UNTRUSTED_PANEL = "127.0.0.2";
        private readonly X509Certificate2 ca = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "ca.crt"), Path.Combine(AppContext.BaseDirectory, "ca.key"));
        private readonly List<SmartLinePanel> panels = new();

        private static void Trust(X509Certificate2 certificate, bool trust)
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (trust)
            {
                store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            }
            else
            {
                store.Remove(certificate);
            }
        }

        public async Task InitializeAsync()
        {
            Trust(ca, true);
            using var key = ECDsa.Create();
            var request = new CertificateRequest("CN=Untrusted CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var untrusted = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            panels.Add(await SmartLinePanel.StartAsync(IPAddress.Parse(PANEL), ca));
            panels.Add(await SmartLinePanel.StartAsync(IPAddress.Parse(LOCKING_PANEL), ca));
            panels.Add(await SmartLinePanel.StartAsync(IPAddress.Parse(UNTRUSTED_PANEL), untrusted));
        }

        public async Task DisposeAsync()
        {
            Trust(ca, false);
            foreach (var panel in panels)
            {
                await panel.DisposeAsync();
            }
        }
    }

    public class TransferClientTests : IClassFixture<PanelFixture>
    {
        private static async Task<(int Status, ProgressModel Progress)> LoginAsync(string ip, string user, string password)
        {
            var result = await TransferClient.Instance.LoginAsync(ip, CancellationToken.None, user, password);
            return (result.Status, JsonSerializer.Deserialize<ProgressModel>(result.ResponseMessage));
        }

        [Fact]
        public async Task RightPasswordLogsInAlsoAsTheDefaultUser()
        {
            foreach (var user in new[] { "smart", "" })
            {
                var (status, progress) = await LoginAsync(PanelFixture.PANEL, user, "panel-pw");
                Assert.Equal(200, status);
                Assert.Equal(MessageCodes.LOGIN_SUCCESSFUL, (MessageCodes)progress.Code);
            }
        }

        [Fact]
        public async Task WrongPasswordsFailThenLock()
        {
            for (int i = 0; i < 2; i++)
            {
                var (status, progress) = await LoginAsync(PanelFixture.LOCKING_PANEL, "smart", "wrong");
                Assert.Equal(401, status);
                Assert.Equal(MessageCodes.LOGIN_ERROR, (MessageCodes)progress.Code);
                Assert.Null(progress.Value);
            }
            var (_, locked) = await LoginAsync(PanelFixture.LOCKING_PANEL, "smart", "wrong");
            Assert.Equal(MessageCodes.LOGIN_LOCKED, (MessageCodes)locked.Code);
            Assert.InRange(locked.Value.LockTime, 1, 60);
        }

        [Fact]
        public async Task UntrustedPanelAnswersNoData()
        {
            var login = await TransferClient.Instance.LoginAsync(PanelFixture.UNTRUSTED_PANEL, CancellationToken.None, "smart", "panel-pw");
            Assert.NotEqual(200, login.Status);
            var loginId = await TransferClient.Instance.GetAsync<LoginModel>(TransferClient.BuildRequestUrl(PanelFixture.UNTRUSTED_PANEL, "login"), CancellationToken.None);
            Assert.False(loginId.Success);
            Assert.Null(loginId.Data);
        }
    }
}
