/*
 * Byte-level RTS protocol constants: message types, leading magic bytes and serialization protocol
 * identifiers.
 */
namespace Photon.SocketServer.Rpc.Protocols
{
	using Photon.SocketServer.Rpc.Protocols.Json;

    public enum RtsMessageType : byte
	{
		Init = 0,
		InitResponse = 1,
		Operation = 2,
		OperationResponse = 3,
		Event = 4,
		DisconnectMessage = 5,
		InternalOperationRequest = 6,
		InternalOperationResponse = 7,
		Message = 8,
		RawMessage = 9,
		/// <summary>
		/// Unknown takes 255, the largest byte value, well apart from the real types 0 to 9.
		/// </summary>
		Unknown = 255,
	}

	public enum RtsMagicByte : byte
	{
		GpBinaryV2 = 0xF3,
		/// <summary>
		/// The Init v2 magic bytes are the ASCII letters P and G, that is 0x50 and 0x47.
		/// </summary>
		Initv2Post = (byte)'P',
		Initv2Get = (byte)'G',
		InitV3 = 245,
	}

	public enum ProtocolType : int
	{
		GpBinaryV16 = 1,
		Json = 3,
		GpBinaryV17 = 4,
		GpBinaryV18 = 5,
	}
}
