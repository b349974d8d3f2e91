using Xunit;
using bralatra.type;

namespace bralatra.tests
{
    public class SmokeTest
    {
        [Fact]
        public void HexStringIsParsed() => Assert.Equal(new byte[] { 0x12, 0xAB }, "12ab".BytesFromHexString());
    }
}
