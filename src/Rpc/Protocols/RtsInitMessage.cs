/*
 * Encodes and decodes the fixed 39-byte init message: two protocol version bytes, five bytes of
 * client version data, then a 32-byte ASCII application id padded with zeros. Serialize picks one
 * of two client-version layouts by major version, and TryParse tells them apart by the value of
 * the first version byte, so the two methods must keep the same byte positions. The packed layout
 * also carries the SDK id, a debug flag and an IPv6 flag; a legacy message reads back as 255,
 * false and false. RtsInitResponseMessage is the one-byte reply.
 */
using System;
using System.IO;
using System.Text;

namespace Photon.SocketServer.Rpc.Protocols
{
    internal struct RtsInitMessage : IRtsInitMessage
    {
        /// <summary>
        /// Sum of 2 protocol bytes, 5 version bytes and 32 application id bytes.
        /// </summary>
        public static readonly int SizeInBytes = 39;

        public RtsInitMessage(byte protocolVersionMajor, byte protocolVersionMinor, Version clientVersion, string applicationId, byte sdkId, bool usingIPv6, bool usingDebugLib)
        {
            this.protocolVersionMajor = protocolVersionMajor;
            this.protocolVersionMinor = protocolVersionMinor;
            this.clientVersion = clientVersion;
            this.applicationId = applicationId;
            this.sdkId = sdkId;
            this.usingIPv6 = usingIPv6;
            this.clientUsingDebugLib = usingDebugLib;
        }

        private readonly string applicationId;
        private readonly byte sdkId;
        private readonly bool usingIPv6;
        private readonly Version clientVersion;
        private readonly byte protocolVersionMajor;
        private readonly byte protocolVersionMinor;
        private readonly bool clientUsingDebugLib;

        public string ApplicationId
        {
            get { return applicationId; }
        }

        public Version ClientVersion
        {
            get { return clientVersion; }
        }

        public byte ProtocolVersionMajor
        {
            get { return protocolVersionMajor; }
        }

        public byte ProtocolVersionMinor
        {
            get { return protocolVersionMinor; }
        }

        public byte SdkId
        {
            get { return sdkId; }
        }

        public bool UsingIPv6
        {
            get { return usingIPv6; }
        }

        public bool ClientUsingDebugLib
        {
            get { return clientUsingDebugLib; }
        }

        public static bool TryParse(byte[] buffer, int startIndex, out RtsInitMessage initMessage)
        {
            initMessage = default(RtsInitMessage);
            byte sdkId = 255;
            bool usingIPv6 = false;
            bool clientUsingDebugLib = false;

            // Requires startIndex + 39 <= buffer.Length; for a 39-byte buffer only startIndex 0
            // passes.
            if ((buffer.Length - SizeInBytes) < startIndex)
            {
                return false;
            }

            byte protocolVersionMajor = buffer[startIndex];
            byte protocolVersionMinor = buffer[startIndex + 1];
            
            // In the packed layout this byte holds sdkId shifted left by one with the debug flag
            // in bit 0; the legacy branch ignores it.
            byte clientMajor = buffer[startIndex + 2];
            int i = startIndex + 3;

            Version version;

            // Below 64 the first version byte is a plain major in the legacy layout: revision is
            // 0, sdkId stays 255, and the IPv6 and debug flags stay false. A packed byte holds a
            // major of 4 to 7, so it is 64 or more.
            if (buffer[i] < 64)
            {
                version = new Version(buffer[i],
                    buffer[i + 1],
                    buffer[i + 2],
                    0);
            }
            else
            {
                ReadMajorMinorUsingIPv6Byte(buffer[i], out byte major, out byte minor, out usingIPv6);

                version = new Version(
                    major,
                    minor,
                    buffer[i + 1],
                    buffer[i + 2]);

                // Example: a byte of 25 gives sdkId 12 and sets the debug flag.
                sdkId = (byte)(clientMajor >> 1);
                clientUsingDebugLib = (clientMajor & 0x1) != 0;
            }

            // Both layouts use five version bytes from startIndex + 2, so the id always starts at
            // startIndex + 7; the byte at i + 3 is never read.
            int applicationIdOffset = i + 4;
            string applicationId = Encoding.ASCII.GetString(buffer, applicationIdOffset, 32);
            // Cuts the id at the first NUL, dropping the zero padding Serialize writes; an id
            // filling all 32 bytes has nothing to cut.
            int position = applicationId.IndexOf('\0');
            if (position > -1)
            {
                applicationId = applicationId.Substring(0, position);
            }

            initMessage = new RtsInitMessage(protocolVersionMajor, protocolVersionMinor, version, applicationId, sdkId, usingIPv6, clientUsingDebugLib);
            return true;
        }

        /// <summary>
        /// Packs major, minor and the IPv6 flag into a single byte.
        /// </summary>
        private static byte WriteMajorMinorUsingIPv6Byte(byte major, byte minor, bool usingIPv6)
        {
            if (major < 4 || major > 7)
            {
                throw new ArgumentException("Allowed major values are 4 to 7.");
            }
            if (minor > 15)
            {
                throw new ArgumentException("Allowed major values are 0 to 15.");
            }

            // Bit 7 holds the IPv6 flag, bits 4 to 6 the major and bits 0 to 3 the minor; major 5,
            // minor 3 with IPv6 gives (13 << 4) | 3 = 211.
            return (byte)(((major | (usingIPv6 ? 8 : 0)) << 4) | minor);
        }

        private static void ReadMajorMinorUsingIPv6Byte(byte input, out byte major, out byte minor, out bool usingIPv6)
        {
            usingIPv6 = (input & 128) == 128;
            // Masking with 7 << 4 keeps bit 7 out of the major, so 211 reads back as major 5,
            // minor 3, IPv6 true.
            major = (byte)((input & (7 << 4)) >> 4);
            minor = (byte)(input & 15);
        }

        public void Serialize(Stream stream)
        {
            stream.WriteByte(this.ProtocolVersionMajor);
            stream.WriteByte(this.ProtocolVersionMinor);

            if (clientVersion.Major > 15 || clientVersion.Minor > 15)
            {
                throw new ArgumentException(
                    $"Major.Minor.x.x values are only support up to 16.16.x.x - got:{clientVersion.Major}.{clientVersion.Minor}.{clientVersion.Build}.{clientVersion.Revision}");
            }

            // Only majors 4 to 7 fit the packed byte; the others keep the legacy layout.
            if (clientVersion.Major < 4 || clientVersion.Major > 7)
            {
                // The leading 1 and the trailing 7 are not read back by TryParse; the major lands
                // in the byte TryParse tests and, being at most 15 here, stays below 64.
                stream.WriteByte(1);
                stream.WriteByte((byte) clientVersion.Major);
                stream.WriteByte((byte) clientVersion.Minor);
                // Version reports -1 for an unset build or revision, which Math.Max turns into 0
                // so the cast does not yield 255.
                stream.WriteByte((byte)Math.Max(0, clientVersion.Build));
                stream.WriteByte(7);
            }
            else
            {
                var majMin = WriteMajorMinorUsingIPv6Byte((byte)clientVersion.Major, (byte)clientVersion.Minor, usingIPv6);
                stream.WriteByte((byte)(this.sdkId << 1 | (this.clientUsingDebugLib ? 1 : 0)));
                stream.WriteByte(majMin);
                stream.WriteByte((byte)Math.Max(0, clientVersion.Build));
                stream.WriteByte((byte)Math.Max(0, clientVersion.Revision));
                // TryParse skips this fifth version byte and takes the SDK id from the shifted
                // byte written above instead.
                stream.WriteByte(this.sdkId);
            }

            var app = new byte[32];
            // Ids longer than 32 characters are cut to 32; shorter ones leave the rest of the
            // zeroed array as NUL padding.
            Encoding.ASCII.GetBytes(this.applicationId, 0, Math.Min(this.applicationId.Length, 32), app, 0);
            stream.Write(app, 0, 32);
        }
    }

    internal static class RtsInitResponseMessage
    {
        public static readonly int SizeInBytes = 1;

        public static void Serialize(Stream stream)
        {
            stream.WriteByte(0); //Success
        }

        public static bool TryParse(byte[] data, int index)
        {
            // Only a zero byte counts as success, and index must lie inside data.
            return data[index] == 0;
        }
    }
}
