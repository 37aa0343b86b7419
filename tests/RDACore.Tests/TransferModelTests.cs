using System.Text.Json;
using Siemens.Welrator.Hmi.RDA.RDACore.Helper;
using Siemens.Welrator.Hmi.RDA.RDACore.Transfer;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    public class TransferModelTests
    {
        [Theory]
        [InlineData("\"\"", null)]
        [InlineData("null", null)]
        [InlineData("{\"LockTime\": 5}", 5)]
        public void ProgressValueIsReadThroughValueDataConverter(string value, int? lockTime)
        {
            var model = JsonSerializer.Deserialize<ProgressModel>($"{{\"code\": 1216, \"message\": \"LOGIN_LOCKED\", \"value\": {value}}}");
            Assert.Equal(MessageCodes.LOGIN_LOCKED, (MessageCodes)model.Code);
            Assert.Equal(lockTime, model.Value?.LockTime);
        }

        [Fact]
        public void Sha512IsTheHexDigest()
        {
            Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
                HashEncryptionHelper.SHA_512("abc"));
        }
    }
}
