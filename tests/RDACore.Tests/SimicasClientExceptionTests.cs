using System.Net;
using System.Reflection;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    public class SimicasClientExceptionTests
    {
        [Fact]
        public void EachLocalErrorCarriesItsEnumNameAndHasAText()
        {
            var members = typeof(SimicasClientException.SIMICAS_EXCEPTION).GetProperties(BindingFlags.Public | BindingFlags.Static);
            Assert.NotEmpty(members);
            foreach (var member in members)
            {
                var exception = (SimicasClientException)member.GetValue(null);
                Assert.Equal(member.Name, exception.Message);
                Assert.Equal(member.Name, exception.ExceptionType.ToString());
                Assert.Equal(0, exception.ErrorCode);
                Assert.False(string.IsNullOrEmpty(SimicasClientException.EXCEPTION_MSG_MANAGER.GetString(exception.Message)), member.Name);
            }
        }

        [Fact]
        public void ErrorCheckThrowsThePlatformErrorCode()
        {
            var failed = new SimicasHttpResult<bool> { Status = HttpStatusCode.OK, ErrorCode = 22501, Message = "wrong password" };
            var exception = Assert.Throws<SimicasClientException>(() => failed.ErrorCheck("/login"));
            Assert.Equal(22501, exception.ErrorCode);
            Assert.Equal("wrong password", exception.Message);

            new SimicasHttpResult<bool> { Status = HttpStatusCode.OK }.ErrorCheck("/login");
            Assert.Throws<SimicasClientException>(() => new SimicasHttpResult<bool> { Status = HttpStatusCode.Unauthorized }.ErrorCheck("/login"));
        }
    }
}
