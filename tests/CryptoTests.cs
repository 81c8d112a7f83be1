namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections.Generic;

    using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;
    using Photon.SocketServer.Security;

    using Xunit;

    public class CryptoTests
    {
        private static readonly byte[] Secret = new byte[32];

        private static readonly byte[] AuthSecret = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

        [Fact]
        public void KeyExchangeDerivesOneKeyAndRefusesInvalidKeys()
        {
            using (var alice = new DiffieHellmanKeyExchange())
            using (var bob = new DiffieHellmanKeyExchange())
            {
                Assert.Throws<InvalidOperationException>(() => alice.GetCryptoProvider());
                Assert.False(alice.DeriveSharedKey(Array.Empty<byte>()));
                Assert.False(alice.DeriveSharedKey(new byte[] { 1 }));
                var tooLarge = new byte[128];
                Array.Fill(tooLarge, (byte)0xFF);
                Assert.False(alice.DeriveSharedKey(tooLarge));

                Assert.True(alice.DeriveSharedKey(bob.PublicKey));
                Assert.True(bob.DeriveSharedKey(alice.PublicKey));
                var plain = new byte[] { 1, 2, 3 };
                var cipher = alice.GetCryptoProvider().Encrypt(plain, 0, plain.Length);
                Assert.Equal(plain, bob.GetCryptoProvider().Decrypt(cipher, 0, cipher.Length));
            }
        }

        [Fact]
        public void ChangedByteFailsHmacAndDecryption()
        {
            var encryptor = new Encryptor();
            encryptor.Init(Secret, AuthSecret);
            var plain = new byte[16];
            var data = encryptor.EncryptBufferWithIV(plain, 0, plain.Length);
            var decryptor = new Decryptor();
            decryptor.Init(Secret, AuthSecret);
            Assert.True(decryptor.CheckHMAC(data, 0, data.Length));
            Assert.Equal(plain, decryptor.DecryptBufferWithIV(data, 0, data.Length - 32));

            // IV (16), a block of data (16), a block of padding (16), HMAC (32): the last byte of the
            // first block turns the padding's last byte from 16 into 17.
            data[31] ^= 1;
            Assert.False(decryptor.CheckHMAC(data, 0, data.Length));
            Assert.Null(decryptor.DecryptBufferWithIV(data, 0, data.Length - 32));
        }

        [Theory]
        [InlineData(EncryptionModes.PayloadEncryption)]
        [InlineData(EncryptionModes.DatagramEncryption)]
        public void EncryptedInitV3RequestIsRead(EncryptionModes mode)
        {
            var encryption = new EncryptionData { EncryptionMode = (byte)mode, EncryptionSecret = Secret, AuthSecret = AuthSecret };
            var data = GpBinaryByteProtocolV18.Instance.SerializeInitRequestV3(
                "App", new Version(1, 2, 3, 4), 10, 1, false, message: "init", token: new byte[] { 9 }, encryption: encryption);

            Assert.True(Protocol.TryParseInitRequest(data, out var initRequest));
            var app = new TokenApplication(new Dictionary<byte, object>
            {
                { EncryptionDataParameters.EncryptionMode, (byte)mode },
                { EncryptionDataParameters.EncryptionSecret, Secret },
                { EncryptionDataParameters.AuthSecret, AuthSecret },
            });
            Assert.True(initRequest.HandleInitRequest(app));
            Assert.Equal("init", initRequest.InitObject);
        }

        private class TokenApplication : ApplicationBase
        {
            private readonly Dictionary<byte, object> encryption;

            public TokenApplication(Dictionary<byte, object> encryption)
            {
                this.encryption = encryption;
            }

            protected override PeerBase CreatePeer(InitRequest initRequest) => null;

            protected override void Setup()
            {
            }

            protected override void TearDown()
            {
            }

            protected override object DecryptAuthToken(InitRequest initRequest, byte[] token, out Dictionary<byte, object> encryptionData, out string errorMsg)
            {
                encryptionData = this.encryption;
                errorMsg = null;
                return token;
            }
        }
    }
}
