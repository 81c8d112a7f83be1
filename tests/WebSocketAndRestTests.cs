/*
 * Checks the WebSocket and REST listeners of TestApplication through raw TestClient frames.
 * Upgrade builds an HTTP upgrade request for /TestApp with an optional query, sent inside
 * TestClient's length frame. The first test reads the host's reply and an echoed operation. The
 * second has clients send a wrapped InitV3 request after an upgrade carrying ?init=client. The
 * third sends plain HTTP requests to a registered route.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Text;

    using Photon.SocketServer.REST;
    using Photon.SocketServer.Rpc.Protocols;

    using PhotonHostRuntimeInterfaces;

    using Xunit;

    /// <summary>
    /// WebSocket clients (the first frame is the HTTP upgrade request) and REST requests.
    /// </summary>
    public class WebSocketAndRestTests
    {
        private static byte[] Upgrade(string query = "") => Encoding.ASCII.GetBytes($"GET /TestApp{query} HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Protocol: GpBinaryV18\r\n\r\n");

        [Fact]
        public void WebSocketClientWithPlainUpgradeRequest()
        {
            using var app = new TestApplication(listenerType: ListenerType.WebSocket);
            using var client = new TestClient(app.Port);

            client.Send(Upgrade());
            // After a plain upgrade the host answers with an init response at once, without any
            // init request from the client.
            Assert.Equal(new byte[] { 243, 1, 0 }, client.Receive(RtsMessageType.InitResponse));
            client.SendRequest(4);
            Assert.Equal(4, client.ReceiveResponse().OperationCode);
            Assert.Equal(NetworkProtocolType.WebSocket, app.Peers[0].NetworkProtocol);
            Assert.Equal("/TestApp", app.LastInitRequest.Uri.AbsolutePath);
        }

        [Fact]
        public void WebSocketClientThatSendsItsInitFirst()
        {
            using var app = new TestApplication(listenerType: ListenerType.WebSocket);
            var init = Protocol.GpBinaryV18.SerializeInitRequestV3("TestApp", new Version(1, 0), 1, 1, false, "hi");
            byte[] Wrapped(byte first, byte magic)
            {
                // The wrapper puts 7 bytes in front of the init request: first at 0, the low byte
                // of the total length at 4 and 1 at 6. Magic then overwrites the init's first byte
                // at 7, so the length is right only for totals under 256.
                var data = new byte[init.Length + 7];
                data[0] = first;
                data[4] = (byte)data.Length;
                data[6] = 1;
                init.CopyTo(data, 7);
                data[7] = magic;
                return data;
            }

            using var good = new TestClient(app.Port);
            using var wrongHeader = new TestClient(app.Port);
            using var wrongMagic = new TestClient(app.Port);
            using var silent = new TestClient(app.Port);
            foreach (var client in new[] { good, wrongHeader, wrongMagic, silent })
            {
                client.Send(Upgrade("?init=client"));
            }

            good.Send(Wrapped(251, 245));
            // The wrapper for wrongHeader differs from good only in the first byte, and the one
            // for wrongMagic only in the byte at 7; both clients must get a disconnect message
            // with InvalidOperationParameter.
            wrongHeader.Send(Wrapped(250, 245));
            wrongMagic.Send(Wrapped(251, 1));

            Assert.Equal(0, good.ReceiveInitV3Response().ErrorCode);
            Assert.Equal("hi", app.LastInitRequest.InitObject);
            Assert.Equal(ErrorCode.InvalidOperationParameter, wrongHeader.ReceiveDisconnectMessage().Code);
            Assert.Equal(ErrorCode.InvalidOperationParameter, wrongMagic.ReceiveDisconnectMessage().Code);
            // The silent client sends no init after its ?init=client upgrade, so it gets no frame
            // at all, and the host closes it between 2 and 5 seconds later.
            var start = DateTime.UtcNow;
            Assert.Null(silent.Receive());
            Assert.InRange(DateTime.UtcNow - start, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void RestRequestsReachTheRegisteredHandler()
        {
            using var app = new TestApplication(listenerType: ListenerType.Rest);
            app.AddRestApiRoute("status", new StatusHandler());
            string Request(string request)
            {
                // Each request uses a fresh connection, and a close without any frame becomes
                // null.
                using var client = new TestClient(app.Port);
                client.Send(Encoding.ASCII.GetBytes(request));
                var reply = client.Receive();
                return reply == null ? null : Encoding.UTF8.GetString(reply);
            }

            Assert.Equal("status ok", Request("GET /status HTTP/1.1\r\nHost: localhost\r\n\r\n"));
            // A POST body is passed on even without Content-Length, and Content-Length 0 gives an
            // empty body.
            Assert.Equal("posted hello", Request("POST /status HTTP/1.1\r\nHost: localhost\r\n\r\nhello"));
            Assert.Equal("posted ", Request("POST /status HTTP/1.1\r\nHost: localhost\r\nContent-Length: 0\r\n\r\n"));
            // An unknown route and a method that StatusHandler does not override yield different
            // 404 texts.
            Assert.Equal("404, NotFound", Request("GET /other HTTP/1.1\r\nHost: localhost\r\n\r\n"));
            Assert.Equal("404, Not found", Request("PUT /status HTTP/1.1\r\nHost: localhost\r\n\r\n"));
            // A duplicated or missing Host header gets no reply, and the connection closes.
            Assert.Null(Request("GET /status HTTP/1.1\r\nHost: localhost\r\nHost: localhost\r\n\r\n"));
            Assert.Null(Request("GET /status HTTP/1.1\r\nAccept: */*\r\n\r\n"));
        }

        private class StatusHandler : RestRequestHandler
        {
            protected override void Get(RestRequest request, IRestRequestContext context)
            {
                context.SendResponse("status ok");
            }

            protected override void Post(RestRequest request, IRestRequestContext context)
            {
                // RequestData is a segment of a larger array, so only the bytes from Offset to
                // Offset plus Count are decoded.
                var body = request.RequestData;
                context.SendResponse("posted " + Encoding.UTF8.GetString(body.Array, body.Offset, body.Count));
            }
        }
    }
}
