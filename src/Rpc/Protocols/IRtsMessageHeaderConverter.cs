/*
 * Parses and writes RTS message headers of a fixed byte size, given by HeaderSize.
 */
namespace Photon.SocketServer.Rpc.Protocols
{
	using System.IO;

	internal interface IRtsMessageHeaderConverter
	{
		byte HeaderSize { get; }

		bool TryParseHeader(byte[] data, out RtsMessageHeader header);

		void WriteHeader(Stream stream, RtsMessageType messageType, bool encrypted);
	}
}
