/*
 * Runs whole applications over the network. GpBinary 1.6 clients connect through both init paths
 * and exchange every value kind. An outbound peer links two applications over TCP and over
 * WebSocket. Truncated input draws an error response. Each server side peer reports which protocol
 * it uses, and the tests check that against the protocol the client chose. The outbound peer's
 * callbacks are read in order through `Next()`.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;

    using Photon.SocketServer.Rpc.Protocols;

    using PhotonHostRuntimeInterfaces;

    using Xunit;

    /// <summary>
    /// Clients and server-to-server links on GpBinary 1.6 and Json.
    /// </summary>
    public class OtherProtocolsTests
    {
        /// <summary>
        /// Every kind that round-trips unchanged over both init paths, so whole dictionaries can be
        /// compared with Assert.Equal.
        /// </summary>
        private static readonly Dictionary<byte, object> AllKinds = new Dictionary<byte, object>
        {
            { 1, true }, { 2, (byte)2 }, { 3, (short)3 }, { 4, 4 }, { 5, 5L }, { 6, 6.5f }, { 7, 7.5 }, { 8, "eight" }, { 9, null },
            { 10, new byte[] { 1, 2 } }, { 11, new[] { 1, 2 } }, { 12, new[] { "a", "b" } }, { 13, new object[] { 1, "b" } },
            { 14, new[] { 1.5, 2.5 } }, { 15, new Hashtable { { "k", 1 } } }, { 16, new Dictionary<string, int> { { "d", 2 } } },
        };

        [Fact]
        public void GpBinaryV16ClientsConnectAndExchangeEveryValueKind()
        {
            using var app = new TestApplication();
            var protocol = Protocol.GpBinaryV162;
            // Connects with the regular client handshake for the chosen protocol. The server's
            // first peer must then use exactly that protocol instance.
            using var v3 = TestClient.ConnectV3(app.Port, protocol: protocol);
            Assert.Same(protocol, app.Peers[0].Protocol);
            using var v2 = new TestClient(app.Port, protocol);
            // The second client performs the init exchange by hand and expects this exact
            // three-byte reply.
            v2.Send(protocol.SerializeInitRequest("TestApp", new Version(1, 0)));
            Assert.Equal(new byte[] { 243, 1, 0 }, v2.Receive(RtsMessageType.InitResponse));

            v3.SendRequest(20, AllKinds);
            // The test application answers the request with the same parameters.
            Assert.Equal(AllKinds, v3.ReceiveResponse().Parameters);
            // Peers are listed in connection order, so Peers[1] belongs to the second client,
            // which receives the event.
            app.Peers[1].SendEvent(new EventData(3, AllKinds), new SendParameters());
            Assert.Equal(AllKinds, v2.ReceiveEvent().Parameters);
        }

        [Fact]
        public void DefaultProtocolLinksTwoApplications()
        {
            using var local = new TestApplication();
            using var remote = new TestApplication(r => new TestInboundPeer(r));
            var peer = new TestOutboundPeer(local);

            peer.ConnectTcp(new IPEndPoint(IPAddress.Loopback, remote.Port), "TestApp");
            // `Next()` returns the peer's callbacks as text, in order.
            Assert.StartsWith("established", peer.Next());
            // Without a protocol chosen for the link, the remote side ends up on GpBinary 1.6.
            Assert.Same(Protocol.GpBinaryV162, remote.Peers[0].Protocol);
            peer.SendOperationRequest(new OperationRequest(1, new Dictionary<byte, object> { { 1, "v16" } }), new SendParameters());
            Assert.Equal("response 1 v16", peer.Next());
        }

        [Fact]
        public void JsonOverWebSocketForLinksAndClients()
        {
            using var local = new TestApplication();
            using var remote = new TestApplication(r => new TestInboundPeer(r), ListenerType.WebSocket);
            var peer = new TestOutboundPeer(local);

            peer.ConnectToServerWebSocketHixie76(new IPEndPoint(IPAddress.Loopback, remote.Port), "TestApp", "http://localhost");
            Assert.StartsWith("established", peer.Next());
            Assert.Same(Protocol.Json, remote.Peers[0].Protocol);
            peer.SendOperationRequest(new OperationRequest(2, new Dictionary<byte, object> { { 1, "json" } }), new SendParameters());
            // Over the WebSocket link the remote peer sends an event before the response, and both
            // echo the parameter.
            Assert.Equal("event 2 json", peer.Next());
            Assert.Equal("response 2 json", peer.Next());

            using var client = new TestClient(remote.Port, Protocol.Json);
            // A raw HTTP upgrade that asks for the Json subprotocol, followed by JSON messages
            // behind the same two header bytes.
            client.Send(Encoding.ASCII.GetBytes("GET /TestApp HTTP/1.1\r\nHost: localhost\r\nSec-WebSocket-Protocol: Json\r\n\r\n"));
            client.Receive(RtsMessageType.InitResponse);
            client.Send(new byte[] { 243, 2 }.Concat(Encoding.UTF8.GetBytes("{\"code\":2,\"params\":{\"1\":\"text\"}}")).ToArray());
            Assert.Equal("text", client.ReceiveEvent()[1]);
            Assert.Equal("text", client.ReceiveResponse()[1]);
        }

        [Fact]
        public void MalformedInputIsAnsweredWithTheReadersError()
        {
            using var app = new TestApplication();
            using var v16 = TestClient.ConnectV3(app.Port, protocol: Protocol.GpBinaryV162);
            var request = v16.Protocol.SerializeOperationRequest(new OperationRequest(4, new Dictionary<byte, object> { { 1, "truncated" } }), default);
            // Cutting off the last three bytes leaves the string parameter incomplete.
            v16.Send(request.AsSpan(0, request.Length - 3).ToArray());
            var response = v16.ReceiveResponse();
            // Malformed data is answered with a response carrying the reader's error code and a
            // non-empty debug message, not by dropping the connection.
            Assert.Equal(ErrorCode.InvalidOperationParameter, response.ReturnCode);
            Assert.NotEmpty(response.DebugMessage);

            using var webSocketApp = new TestApplication(listenerType: ListenerType.WebSocket);
            using var json = new TestClient(webSocketApp.Port, Protocol.Json);
            // This upgrade names no subprotocol, yet the client still sends JSON below and gets an
            // error response back.
            json.Send(Encoding.ASCII.GetBytes("GET /TestApp HTTP/1.1\r\nHost: localhost\r\n\r\n"));
            json.Receive(RtsMessageType.InitResponse);
            json.Send(new byte[] { 243, 2 }.Concat(Encoding.UTF8.GetBytes("{\"code\":4,\"params\":{\"1\":")).ToArray());
            Assert.Equal(ErrorCode.InvalidOperationParameter, json.ReceiveResponse().ReturnCode);
        }
    }
}
