/*
 * Reads and writes the two-byte GpBinaryV2 message header: a magic byte, then a byte whose low
 * seven bits are the message type and whose top bit marks encryption. The private constructor
 * leaves Instance as the only object of this class.
 */
using ExitGames.IO;
using ExitGames.Logging;
using System;
using System.IO;

namespace Photon.SocketServer.Rpc.Protocols
{
    internal class RtsMessageHeaderConverterBinaryV2 : IRtsMessageHeaderConverter
    {
        public static readonly RtsMessageHeaderConverterBinaryV2 Instance = new RtsMessageHeaderConverterBinaryV2();
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
        public byte HeaderSize => 2;

        private RtsMessageHeaderConverterBinaryV2() { }

        public bool TryParseHeader(byte[] data, out RtsMessageHeader header)
        {
            // At least two bytes are needed; a shorter array or a different first byte falls
            // through to the failure path and returns a default header.
            if (data.Length > 1)
            {
                unsafe
                {
                    fixed (byte* dataPtr = &data[0])
                    {
                        byte headerByte = *dataPtr;
                        if (headerByte == (byte)RtsMagicByte.GpBinaryV2)
                        {
                            headerByte = dataPtr[1];

                            header = new RtsMessageHeader
                            {
                                SizeInBytes = HeaderSize,
                                MessageType = (RtsMessageType)(byte)(headerByte & 127),
                                IsEncrypted = (headerByte & 128) == 128,
                                MagicByte = RtsMagicByte.GpBinaryV2
                            };
                            return true;
                        }
                    }
                }
            }

            if (log.IsDebugEnabled)
            {
                // Logs at most the first two bytes, so short input is not read past its end.
                log.DebugFormat("Failed to parse message header: {0}", BitConverter.ToString(data, 0, Math.Min(HeaderSize, data.Length)));
            }

            header = default(RtsMessageHeader);
            return false;
        }

        public void WriteHeader(Stream stream, RtsMessageType messageType, bool encrypted)
        {
            BigEndianBinaryWriter.WriteByte(stream, (byte)RtsMagicByte.GpBinaryV2);
            var typeByte = (byte)messageType;
            if (encrypted)
            {
                // Sets the same top bit TryParseHeader reads as the encryption flag; a type value
                // above 127 would already have that bit set.
                typeByte |= 128;
            }

            BigEndianBinaryWriter.WriteByte(stream, typeByte);
        }
    }
}
