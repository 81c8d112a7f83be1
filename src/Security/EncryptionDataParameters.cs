/*
 * Byte keys that name the mode, the encryption secret and the auth secret in encryption data.
 */
namespace Photon.SocketServer.Security
{
	public static class EncryptionDataParameters
	{
		public const byte EncryptionMode = 0;
		public const byte EncryptionSecret = 1;
		public const byte AuthSecret = 2;
	}
}
