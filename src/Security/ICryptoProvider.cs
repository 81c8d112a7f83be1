namespace Photon.SocketServer.Security
{
    /// <summary>
    /// How the shared secret of a key exchange becomes a cipher key.
    /// </summary>
    internal enum EncryptionMethod : byte
    {
        /// <summary>
        /// The key is the SHA-256 hash of the shared secret; AES-CBC with PKCS7 padding.
        /// </summary>
        Sha256Pkcs7 = 0,
    }

    /// <summary>
    /// Encrypts and decrypts message payloads.
    /// </summary>
    internal interface ICryptoProvider
    {
        byte[] Encrypt(byte[] data, int offset, int count);

        /// <summary>
        /// Returns null when the data cannot be decrypted.
        /// </summary>
        byte[] Decrypt(byte[] data, int offset, int count);
    }
}
