/*
 * Read-only fields of a client's init message: application, client and protocol versions, SDK id,
 * IPv6 and debug-library flags.
 */
namespace Photon.SocketServer.Rpc.Protocols
{
	using System;

	internal interface IRtsInitMessage
	{
		string ApplicationId { get; }

		Version ClientVersion { get; }

		byte ProtocolVersionMajor { get; }

		byte ProtocolVersionMinor { get; }

		byte SdkId { get; }

		bool UsingIPv6 { get; }

		bool ClientUsingDebugLib { get; }
	}
}
