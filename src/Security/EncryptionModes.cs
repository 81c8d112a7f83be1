/*
 * Encryption modes stored as bytes; the payload modes take implicit values 0 to 2, and the
 * datagram modes start at 10.
 */
namespace Photon.SocketServer.Security
{
	/// <summary>
	/// Ecncryption modes
	/// </summary>
	public enum EncryptionModes : byte
	{
		PayloadEncryption,
		PayloadEncryptionWithIV,
		PayloadEncryptionWithIVHMAC,

		DatagramEncryption = 10,
		DatagramEncryptionWithRandomInitialNumbers = 11,
		DatagramEncryptionGCM = 13,
	}
}
