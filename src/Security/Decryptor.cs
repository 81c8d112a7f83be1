namespace Photon.SocketServer.Security
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Checks and decrypts data of the datagram encryption modes: IV and cipher text followed by an
    /// HMAC-SHA256 signature.
    /// </summary>
    internal class Decryptor
    {
        private const int HmacLength = 32;

        private RijndaelCryptoProvider cryptoProvider;

        private byte[] hmacSecret;

        public void Init(byte[] encryptionSecret, byte[] hmacSecret)
        {
            this.cryptoProvider = new RijndaelCryptoProvider(encryptionSecret);
            this.hmacSecret = hmacSecret;
        }

        /// <summary>
        /// The last 32 bytes of the data are the HMAC of the bytes before them; compared in fixed time.
        /// </summary>
        public bool CheckHMAC(byte[] data, int offset, int count)
        {
            if (count < HmacLength)
            {
                return false;
            }

            var hmac = HMACSHA256.HashData(this.hmacSecret, new ReadOnlySpan<byte>(data, offset, count - HmacLength));
            return CryptographicOperations.FixedTimeEquals(hmac, new ReadOnlySpan<byte>(data, offset + count - HmacLength, HmacLength));
        }

        /// <summary>
        /// Returns null when the data cannot be decrypted.
        /// </summary>
        public byte[] DecryptBufferWithIV(byte[] data, int offset, int count)
        {
            return this.cryptoProvider.Decrypt(data, offset, count);
        }
    }
}
