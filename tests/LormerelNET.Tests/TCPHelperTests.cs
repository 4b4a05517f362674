/*
 * Checks three TCPHelper functions on fixed inputs: reading zero-ended fields from a packet,
 * splitting a host:port address, and collapsing runs of spaces.
 */
using System.Net;
using System.Text;
using Xunit;

namespace nsLormerelNET.Tests
{
    public class TCPHelperTests
    {
        [Fact]
        public void PacketStringToStringReadsEachField()
        {
            byte[] buffer = Encoding.Latin1.GetBytes("abc\0\0NULL\0xyz");
            int pos = 0;
            string sText;
            // Reading abc moves pos past its zero byte, to 4.
            Assert.True(TCPHelper.PacketStringToString(ref buffer, ref pos, buffer.Length, out sText, "default"));
            Assert.Equal("abc", sText);
            // an empty field gives the default and moves past its zero byte
            Assert.False(TCPHelper.PacketStringToString(ref buffer, ref pos, buffer.Length, out sText, "default"));
            Assert.Equal(("default", 5), (sText, pos));
            // The field text NULL gives an empty string and returns true, unlike an empty field.
            Assert.True(TCPHelper.PacketStringToString(ref buffer, ref pos, buffer.Length, out sText, "default"));
            Assert.Equal("", sText);
            // an unterminated field gives the default and uses up the packet
            Assert.False(TCPHelper.PacketStringToString(ref buffer, ref pos, buffer.Length, out sText, "default"));
            Assert.Equal(("default", buffer.Length), (sText, pos));
        }

        [Fact]
        public void ResolveAddressNeedsHostAndPort()
        {
            Assert.True(TCPHelper.ResolveAddress("localhost:45002", out IPAddress address, out int iPort));
            // The host name resolves to the IPv4 loopback address, and the port is taken from
            // after the colon.
            Assert.Equal((IPAddress.Loopback, 45002), (address, iPort));
            // An address with no port is refused.
            Assert.False(TCPHelper.ResolveAddress("127.0.0.1", out address, out iPort));
        }

        [Fact]
        public void TrimSpaceCollapsesRunsOfSpaces()
        {
            // Leading and trailing spaces are removed, and the inner run of three becomes one.
            Assert.Equal("a b", TCPHelper.TrimSpace("  a   b "));
        }
    }
}
