/*
 * Disposable Diffie-Hellman exchange: expose a public key, derive a shared key from the peer's
 * key, and get a crypto provider, which defaults to Sha256Pkcs7.
 */
namespace Photon.SocketServer.Security
{
	using System;

	internal interface IDiffieHellmanKeyExchange : IDisposable
	{
		byte[] PublicKey { get; }

		bool DeriveSharedKey(byte[] otherPublicKey);

		ICryptoProvider GetCryptoProvider(EncryptionMethod method = EncryptionMethod.Sha256Pkcs7);
	}
}
