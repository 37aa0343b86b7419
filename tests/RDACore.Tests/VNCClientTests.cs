using Siemens.Welrator.Hmi.RDA.RDACore.VNCClients;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    public class VNCClientTests
    {
        [Fact]
        public async Task ConnectTakesItsErrorPathWhereMessagePipesAreMissing()
        {
            var result = await VNCClientManager.Instance.GetOrCreateClient("dev1", false).ConnectAsync("127.0.0.1", "pw", "5900", "high");
            Assert.False(result.Success);
            Assert.Contains("not supported", result.Error);
            Assert.False(VNCClientManager.Instance.HasClients);
            Assert.Equal("The remote view of {0} could not be connected.", VNCClientManager.Instance.GetResourceText("CONNECT_FAILED"));
        }
    }
}
