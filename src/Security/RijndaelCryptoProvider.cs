namespace Photon.SocketServer.Security
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// AES (Rijndael with 128-bit blocks) in CBC mode with PKCS7 padding; a random IV goes in front
    /// of the cipher text.
    /// </summary>
    internal class RijndaelCryptoProvider : ICryptoProvider
    {
        private const int BlockSize = 16;

        private readonly Aes aes;

        /// <summary>
        /// The secret is the AES key: 16, 24 or 32 bytes.
        /// </summary>
        public RijndaelCryptoProvider(byte[] secret)
        {
            this.aes = Aes.Create();
            this.aes.Key = secret;
        }

        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            var iv = RandomNumberGenerator.GetBytes(BlockSize);
            var cipher = this.aes.EncryptCbc(new ReadOnlySpan<byte>(data, offset, count), iv, PaddingMode.PKCS7);
            var result = new byte[BlockSize + cipher.Length];
            Buffer.BlockCopy(iv, 0, result, 0, BlockSize);
            Buffer.BlockCopy(cipher, 0, result, BlockSize, cipher.Length);
            return result;
        }

        public byte[] Decrypt(byte[] data, int offset, int count)
        {
            // The IV and at least one block of cipher text.
            if (count < 2 * BlockSize || count % BlockSize != 0)
            {
                return null;
            }

            try
            {
                return this.aes.DecryptCbc(new ReadOnlySpan<byte>(data, offset + BlockSize, count - BlockSize), new ReadOnlySpan<byte>(data, offset, BlockSize), PaddingMode.PKCS7);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
