/*
 * Checks three static helpers of Util against fixed inputs: version text built from eight firmware
 * bytes, acceptance of dotted IPv4 text, and four bytes written as a dotted address.
 */
using Xunit;

namespace Finder.Tests
{
    public class UtilTests
    {
        [Theory]
        [InlineData(new byte[] { 0x45, 0x05, 0x33, 0, 0, 0, 0, 0 }, "4.533")]
        [InlineData(new byte[] { 0x43, 0x01, 0x32, 0, 0, 0, 0, 0 }, "4.312")]
        [InlineData(new byte[] { 0x43, 0xfe, 0x32, 0, 0, 0, 0, 0 }, "4.3.2")]
        public void ConvertVersionReadsKnownPatternsFirstThenTheGenericForm(byte[] firmware, string version)
        {
            Assert.Equal(version, Util.convertVersion(firmware));
        }

        /// <summary>
        /// 255 in the last octet is accepted, while each rejected row differs from a valid address
        /// only in its first or second octet.
        /// </summary>
        [Theory]
        [InlineData("10.97.0.255", true)]
        [InlineData("0.97.0.1", false)]
        [InlineData("10.097.0.1", false)]
        public void IsValidIPNeedsAFirstOctetAbove0AndNoLeadingZero(string address, bool valid)
        {
            Assert.Equal(valid, Util.IsValidIP(address));
        }

        [Fact]
        public void ParseHexToIPWritesFourBytesAsDottedDecimal()
        {
            Assert.Equal("10.97.0.255", Util.ParseHexToIP(new byte[] { 10, 97, 0, 255 }));
        }
    }
}
