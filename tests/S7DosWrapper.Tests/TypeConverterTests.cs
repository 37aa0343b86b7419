using Xunit;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper.Tests
{
    public class TypeConverterTests
    {
        [Fact]
        public void MacAddressStringBecomesSixBytes()
        {
            Assert.Equal(new byte[] { 0x00, 0x1b, 0x1b, 0x40, 0x7c, 0x20 }, TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-20"));
        }
    }
}
