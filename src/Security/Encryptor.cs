namespace Photon.SocketServer.Security
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Encrypts data for the datagram encryption modes: IV and cipher text followed by an
    /// HMAC-SHA256 signature over both, as <see cref="Decryptor"/> reads them.
    /// </summary>
    internal class Encryptor
    {
        private RijndaelCryptoProvider cryptoProvider;

        private byte[] hmacSecret;

        public void Init(byte[] encryptionSecret, byte[] hmacSecret)
        {
            this.cryptoProvider = new RijndaelCryptoProvider(encryptionSecret);
            this.hmacSecret = hmacSecret;
        }

        public byte[] EncryptBufferWithIV(byte[] data, int offset, int count)
        {
            var encrypted = this.cryptoProvider.Encrypt(data, offset, count);
            var hmac = HMACSHA256.HashData(this.hmacSecret, encrypted);
            var result = new byte[encrypted.Length + hmac.Length];
            Buffer.BlockCopy(encrypted, 0, result, 0, encrypted.Length);
            Buffer.BlockCopy(hmac, 0, result, encrypted.Length, hmac.Length);
            return result;
        }
    }
}
