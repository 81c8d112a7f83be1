namespace Photon.SocketServer.Tests
{
    using System;
    using System.IO;
    using System.Text;

    using Photon.SocketServer.Rpc.Protocols;

    using Xunit;

    public class RtsInitMessageTests
    {
        private static object Fields(RtsInitMessage m) =>
            (m.ProtocolVersionMajor, m.ProtocolVersionMinor, m.ClientVersion, m.ApplicationId, m.SdkId, m.UsingIPv6, m.ClientUsingDebugLib);

        [Fact]
        public void BothLayoutsRoundTrip()
        {
            // Majors 4 to 7 are packed and keep every field, 4.0 included; other majors take the
            // legacy layout, which drops the revision, the SDK id and the flags. A part that the
            // version leaves out reads back as 0 in both layouts.
            var packed = new RtsInitMessage(1, 8, new Version(4, 1, 2, 3), "Lobby", 5, true, true);
            var packedWithoutIPv6 = new RtsInitMessage(1, 8, new Version(4, 0, 0, 0), "Lobby", 5, false, true);
            foreach (var (sent, expected) in new[]
            {
                (packed, Fields(packed)),
                (packedWithoutIPv6, Fields(packedWithoutIPv6)),
                (new RtsInitMessage(1, 8, new Version(3, 1, 2, 3), "Lobby", 5, true, true), ((byte)1, (byte)8, new Version(3, 1, 2, 0), "Lobby", (byte)255, false, false)),
                (new RtsInitMessage(1, 8, new Version(6, 2, 9), "Lobby", 5, false, false), ((byte)1, (byte)8, new Version(6, 2, 9, 0), "Lobby", (byte)5, false, false)),
                (new RtsInitMessage(1, 8, new Version(2, 1), "Lobby", 5, false, false), ((byte)1, (byte)8, new Version(2, 1, 0, 0), "Lobby", (byte)255, false, false)),
            })
            {
                var stream = new MemoryStream();
                sent.Serialize(stream);
                var data = stream.ToArray();

                Assert.Equal(RtsInitMessage.SizeInBytes, data.Length);
                Assert.True(RtsInitMessage.TryParse(data, 0, out var message));
                Assert.Equal(expected, Fields(message));
            }
        }

        [Fact]
        public void ParsesPackedVersionLayout()
        {
            // After a 2-byte header: protocol 1.8, sdk id 5 << 1 | debug, IPv6 | major 5 << 4 | minor 3,
            // build, revision, an unread byte, then the 32-byte application id.
            var data = new byte[2 + RtsInitMessage.SizeInBytes];
            new byte[] { 1, 8, 5 << 1 | 1, 0xD3, 2, 3 }.CopyTo(data, 2);
            Encoding.ASCII.GetBytes("Lobby").CopyTo(data, 9);

            Assert.True(RtsInitMessage.TryParse(data, 2, out var message));
            Assert.Equal(((byte)1, (byte)8, new Version(5, 3, 2, 3), "Lobby", (byte)5, true, true), Fields(message));
            Assert.False(RtsInitMessage.TryParse(data, 3, out _));
        }
    }
}
