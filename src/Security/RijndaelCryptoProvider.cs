namespace Photon.SocketServer.Security
{
    using System;

    /// <summary>
    /// AES (Rijndael with 128-bit blocks) in CBC mode with PKCS7 padding; a random IV goes in front
    /// of the cipher text.
    /// </summary>
    internal class RijndaelCryptoProvider : ICryptoProvider
    {
        public RijndaelCryptoProvider(byte[] secret)
        {
            throw new NotImplementedException();
        }

        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public byte[] Decrypt(byte[] data, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }
}
