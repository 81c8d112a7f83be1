/*
 * Codes for internal operations, stored as int: encryption setup is 0 and ping is 1.
 */
namespace Photon.SocketServer.Operations
{
	internal enum InternalOperationCodes : int
	{
		InitEncryption = 0,
		Ping = 1,
	}
}
