namespace Photon.SocketServer.Security
{
    using System;
    using System.Globalization;
    using System.Numerics;
    using System.Security.Cryptography;

    /// <summary>
    /// Diffie-Hellman key exchange over the 1024-bit MODP group of RFC 2409 (Oakley group 2,
    /// generator 2). Public keys and the shared secret are unsigned big-endian bytes without
    /// leading zeros; the cipher key is the SHA-256 hash of the shared secret.
    /// </summary>
    internal class DiffieHellmanKeyExchange : IDiffieHellmanKeyExchange
    {
        private static readonly BigInteger Prime = BigInteger.Parse(
            "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1"
            + "29024E088A67CC74020BBEA63B139B22514A08798E3404DD"
            + "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245"
            + "E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED"
            + "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381"
            + "FFFFFFFFFFFFFFFF",
            NumberStyles.HexNumber);

        private static readonly BigInteger Generator = 2;

        private BigInteger privateKey;

        private byte[] sharedSecret;

        public DiffieHellmanKeyExchange()
        {
            // A random private key in [2, p - 2].
            var random = new BigInteger(RandomNumberGenerator.GetBytes(128), isUnsigned: true, isBigEndian: true);
            this.privateKey = random % (Prime - 3) + 2;
            this.PublicKey = ToBytes(BigInteger.ModPow(Generator, this.privateKey, Prime));
        }

        public byte[] PublicKey { get; }

        /// <summary>
        /// Refuses an empty key and the values 0, 1 and p - 1 or more.
        /// </summary>
        public bool DeriveSharedKey(byte[] otherPublicKey)
        {
            if (otherPublicKey == null || otherPublicKey.Length == 0)
            {
                return false;
            }

            var other = new BigInteger(otherPublicKey, isUnsigned: true, isBigEndian: true);
            if (other <= BigInteger.One || other >= Prime - 1)
            {
                return false;
            }

            this.sharedSecret = ToBytes(BigInteger.ModPow(other, this.privateKey, Prime));
            return true;
        }

        public ICryptoProvider GetCryptoProvider(EncryptionMethod method = EncryptionMethod.Sha256Pkcs7)
        {
            if (this.sharedSecret == null)
            {
                throw new InvalidOperationException("No shared key was derived");
            }

            return new RijndaelCryptoProvider(SHA256.HashData(this.sharedSecret));
        }

        public void Dispose()
        {
            this.privateKey = BigInteger.Zero;
            this.sharedSecret = null;
        }

        private static byte[] ToBytes(BigInteger value)
        {
            return value.ToByteArray(isUnsigned: true, isBigEndian: true);
        }
    }
}
