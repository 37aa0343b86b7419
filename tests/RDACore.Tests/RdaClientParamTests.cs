using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    public class RdaClientParamTests
    {
        private static string Text(string key) => RdaClient.EXCEPTION_MSG_MANAGER.GetString(key);

        [Fact]
        public async Task EmptyParametersAnswerWithoutAskingThePlatform()
        {
            var login = await RdaClient.Instance.Login("", "secret", false);
            Assert.False(login.Success);
            Assert.Equal(Text("Invalid userName or password"), login.Message);

            var state = await RdaClient.Instance.RequestState("");
            var vpn = await RdaClient.Instance.InitVpn("");
            var subscribe = await RdaClient.Instance.SubscribeDevice(new List<string>());
            foreach (var (success, message) in new[] { (state.Success, state.Message), (vpn.Success, vpn.Message), (subscribe.Success, subscribe.Message) })
            {
                Assert.False(success);
                Assert.Equal(Text("InvalidParam"), message);
            }
            Assert.NotNull(Text("InvalidParam"));
        }
    }
}
