/*
 * Tests the internal operations and the encrypted paths against TestApplication instances.
 * Internal code 0 exchanges Diffie-Hellman public keys and code 1 answers a ping; after a key
 * exchange, frames with bit 0x80 set in their second byte carry encrypted bodies in both
 * directions. Encrypted init data is tested through an application that decrypts the auth token
 * and supplies encryption settings, and an outbound peer connects one application to another.
 * InternalRequest sends one internal operation and parses the InternalOperationResponse frame that
 * answers it.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Security;

    using Xunit;

    /// <summary>
    /// The internal operations (key exchange, ping), encrypted messages and encrypted init data.
    /// </summary>
    public class EncryptionTests
    {
        private static readonly IRpcProtocol V18 = Protocol.GpBinaryV18;

        private static OperationResponse InternalRequest(TestClient client, byte code, Dictionary<byte, object> parameters)
        {
            client.Send(V18.SerializeInternalOperationRequest(new OperationRequest(code, parameters), default(SerializeSetup)));
            // Parsing starts at offset 2, past the frame's first two bytes.
            Assert.True(V18.TryParseOperationResponse(client.Receive(RtsMessageType.InternalOperationResponse), 2, default(SerializeSetup), out var response, out _));
            return response;
        }

        [Fact]
        public void KeyExchangeThenEncryptedOperation()
        {
            using var app = new TestApplication();
            using var client = TestClient.ConnectV3(app.Port);
            // Before any valid exchange, an empty key and a one-byte key are both refused with
            // InvalidOperationParameter.
            Assert.Equal(ErrorCode.InvalidOperationParameter, InternalRequest(client, 0, new Dictionary<byte, object> { { 1, new byte[0] } }).ReturnCode);
            Assert.Equal(ErrorCode.InvalidOperationParameter, InternalRequest(client, 0, new Dictionary<byte, object> { { 1, new byte[] { 1 } } }).ReturnCode);

            var request = V18.SerializeOperationRequest(new OperationRequest(6, new Dictionary<byte, object> { { 1, "secret" } }), default(SerializeSetup));
            // Sets the encrypted flag on a plain request sent before any key exists; the next
            // frame the test reads is the key exchange response, so no response to this request is
            // expected first.
            request[1] |= 0x80;
            client.Send(request);

            using var keyExchange = new DiffieHellmanKeyExchange();
            var response = InternalRequest(client, 0, new Dictionary<byte, object> { { 1, keyExchange.PublicKey } });
            Assert.Equal(0, response.ReturnCode);
            // The shared key is derived from the server's public key, returned in parameter 1.
            Assert.True(keyExchange.DeriveSharedKey((byte[])response[1]));
            var crypto = keyExchange.GetCryptoProvider();

            var plain = V18.SerializeOperationRequest(new OperationRequest(6, new Dictionary<byte, object> { { 1, "secret" } }), default(SerializeSetup));
            // The first two bytes stay plain, with the encrypted flag added to type 2, and
            // everything after them is encrypted.
            client.Send(new byte[] { 243, 2 | 0x80 }.Concat(crypto.Encrypt(plain, 2, plain.Length - 2)).ToArray());
            var data = client.Receive();
            // The reply's second byte is type 3 with the encrypted flag set.
            Assert.Equal(3 | 0x80, data[1]);
            // Decrypt returns only the body, so parsing starts at offset 0.
            Assert.True(V18.TryParseOperationResponse(crypto.Decrypt(data, 2, data.Length - 2), 0, default(SerializeSetup), out var operationResponse, out _));
            Assert.Equal("secret", operationResponse[1]);
        }

        [Fact]
        public void PingAnswersWithBothTimeStamps()
        {
            using var app = new TestApplication();
            using var client = TestClient.ConnectV3(app.Port);

            var response = InternalRequest(client, 1, new Dictionary<byte, object> { { 1, 12345 } });

            // Parameter 1 echoes the client's value, and parameter 2 adds a server value of type
            // int.
            Assert.Equal(12345, response[1]);
            Assert.IsType<int>(response[2]);
            // A ping without parameter 1 is refused.
            Assert.Equal(ErrorCode.InvalidOperationParameter, InternalRequest(client, 1, new Dictionary<byte, object>()).ReturnCode);
        }

        [Fact]
        public void EncryptedInitDataWithToken()
        {
            using var app = new TokenApplication();
            var secret = new byte[32];
            var hmac = new byte[32];
            hmac[0] = 1;
            var payload = new EncryptionData { EncryptionMode = (byte)EncryptionModes.PayloadEncryption, EncryptionSecret = secret };
            // Payload mode is given only the encryption secret; datagram mode also gets an auth
            // secret.
            var datagram = new EncryptionData { EncryptionMode = (byte)EncryptionModes.DatagramEncryption, EncryptionSecret = secret, AuthSecret = hmac };
            byte[] Init(EncryptionData encryption, byte[] token) => V18.SerializeInitRequestV3("TestApp", new Version(1, 0), 1, 1, false, "init", token, encryption);
            var token = new byte[] { 9 };
            var changed = Init(datagram, token);
            // Flips the low bit of the byte 40 from the end of a datagram-mode init; this copy is
            // expected to be refused.
            changed[changed.Length - 40] ^= 1;

            // Each case holds the settings the application hands back, the init bytes, and whether
            // the init is accepted; the datagram init without a token is expected to be refused.
            foreach (var (encryption, init, accepted) in new[] { (payload, Init(payload, token), true), (datagram, Init(datagram, token), true), (datagram, changed, false), (datagram, Init(datagram, null), false) })
            {
                using var client = new TestClient(app.Port);
                // Set before the send, because DecryptAuthToken reads it while handling this init.
                app.Encryption = encryption;
                client.Send(init);
                if (accepted)
                {
                    Assert.Equal(0, client.ReceiveInitV3Response().ErrorCode);
                    Assert.Equal("init", app.LastInitRequest.InitObject);
                    // The token byte 9 comes back through DecryptAuthToken's return value.
                    Assert.Equal("token 9", app.LastInitRequest.DecryptedAuthToken);
                }
                else
                {
                    Assert.Equal(ErrorCode.InvalidOperationParameter, client.ReceiveDisconnectMessage().Code);
                }
            }
        }

        [Fact]
        public void ServerToServerEncryptionAndPing()
        {
            using var local = new TestApplication();
            using var remote = new TestApplication(r => new TestInboundPeer(r));
            // The outbound peer reports each callback as a string, and Next returns them in order.
            var peer = new TestOutboundPeer(local, V18);
            peer.ConnectTcp(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, remote.Port), "TestApp");
            Assert.StartsWith("established", peer.Next());

            peer.InitializeEncryption();
            // Encryption setup finishes with result 0 before the encrypted request is sent.
            Assert.Equal("encryption 0", peer.Next());
            peer.SendPing();
            Assert.Equal("ping True", peer.Next());
            // The request is sent encrypted, and the remote side's answer must carry the same
            // operation code and parameter.
            Assert.Equal(SendResult.Ok, peer.SendOperationRequest(new OperationRequest(5, new Dictionary<byte, object> { { 1, "x" } }), new SendParameters { Encrypted = true }));
            Assert.Equal("response 5 x", peer.Next());
        }

        private class TokenApplication : TestApplication
        {
            public EncryptionData Encryption { get; set; }

            /// <summary>
            /// Builds the encryption data from the settings in Encryption and returns text made
            /// from the token's first byte, so the token must not be empty.
            /// </summary>
            protected override object DecryptAuthToken(InitRequest initRequest, byte[] token, out Dictionary<byte, object> encryptionData, out string errorMsg)
            {
                errorMsg = null;
                encryptionData = new Dictionary<byte, object>
                {
                    { EncryptionDataParameters.EncryptionMode, this.Encryption.EncryptionMode },
                    { EncryptionDataParameters.EncryptionSecret, this.Encryption.EncryptionSecret },
                    { EncryptionDataParameters.AuthSecret, this.Encryption.AuthSecret },
                };
                return "token " + token[0];
            }
        }
    }
}
