namespace Photon.SocketServer.Security
{
    using System;

    /// <summary>
    /// Checks and decrypts data of the datagram encryption modes: IV and cipher text followed by an
    /// HMAC-SHA256 signature.
    /// </summary>
    internal class Decryptor
    {
        public void Init(byte[] encryptionSecret, byte[] hmacSecret)
        {
            throw new NotImplementedException();
        }

        public bool CheckHMAC(byte[] data, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public byte[] DecryptBufferWithIV(byte[] data, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }
}
