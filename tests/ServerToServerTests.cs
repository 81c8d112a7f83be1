/*
 * Drives outbound server-to-server peers from one TestApplication into a second one over loopback
 * and checks the link through text records. NewRemote gives the remote a peer factory whose init
 * response echoes the init object. TestInboundPeer answers requests on the remote side.
 * TestOutboundPeer turns every callback into a string queued for Next, so each test reads the
 * link's history in arrival order. Tests switch the shared static
 * PhotonSettings.Default.S2S.UseInitV3 on only around a peer's constructor and set it back to
 * false straight after.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;

    using Photon.SocketServer.Configuration;
    using Photon.SocketServer.ServerToServer;

    using PhotonHostRuntimeInterfaces;

    using Xunit;

    /// <summary>
    /// Server-to-server links between two applications on stand-in hosts.
    /// </summary>
    public class ServerToServerTests
    {
        private static IPEndPoint EndPoint(ushort port) => new IPEndPoint(IPAddress.Loopback, port);

        /// <summary>
        /// The default factory sets the init response to "welcome " plus the init object.
        /// Connecting with "guest" is therefore recorded as "established welcome guest", and
        /// connecting without an init object as "established welcome ", because concatenating null
        /// adds nothing.
        /// </summary>
        private static TestApplication NewRemote(Func<InitRequest, PeerBase> createPeer = null) => new TestApplication(createPeer ?? (r =>
        {
            r.ResponseObject = "welcome " + r.InitObject;
            return new TestInboundPeer(r);
        }));

        [Fact]
        public void ConnectTcpWithInitV3AndInitV2()
        {
            using var local = new TestApplication();
            using var remote = NewRemote();
            foreach (var useInitV3 in new[] { true, false })
            {
                // The flag is on only while the constructor runs, so each loop pass relies on the
                // peer taking the setting then; resetting it keeps the static value from reaching
                // later peers and tests.
                PhotonSettings.Default.S2S.UseInitV3 = useInitV3;
                var peer = new TestOutboundPeer(local);
                PhotonSettings.Default.S2S.UseInitV3 = false;

                Assert.True(peer.ConnectTcp(EndPoint(remote.Port), "TestApp", "guest", false, Protocol.GpBinaryV18));
                Assert.Equal("established welcome guest", peer.Next());

                // TestInboundPeer sends the event for code 2 before the response, so the event
                // must be the first record and the response the second.
                peer.SendOperationRequest(new OperationRequest(2, new Dictionary<byte, object> { { 1, "x" } }), new SendParameters());
                Assert.Equal("event 2 x", peer.Next());
                Assert.Equal("response 2 x", peer.Next());
                peer.Disconnect();
                Assert.Equal("disconnected", peer.Next());
            }
        }

        [Fact]
        public void OtherTransportsReachTheRemoteApplication()
        {
            using var local = new TestApplication();
            using var remote = NewRemote();
            var webSocketPort = remote.Host.Listen(ListenerType.WebSocket);

            var udp = new TestOutboundPeer(local);
            Assert.True(udp.ConnectToServerUdp(EndPoint(remote.Port), "TestApp", "guest", 2, null));
            Assert.Equal("established welcome guest", udp.Next());

            var webSocket = new TestOutboundPeer(local);
            Assert.True(webSocket.ConnectToServerWebSocket(EndPoint(webSocketPort), "TestApp", WebSocketVersion.Rfc6455, Protocol.GpBinaryV18));
            // This connect call passes no init object, so the welcome text ends after the space.
            Assert.Equal("established welcome ", webSocket.Next());
            Assert.Equal(NetworkProtocolType.WebSocket, webSocket.NetworkProtocol);

            PhotonSettings.Default.S2S.UseInitV3 = true;
            var webRtc = new TestOutboundPeer(local);
            PhotonSettings.Default.S2S.UseInitV3 = false;
            Assert.True(webRtc.ConnectToServerWebRTC(EndPoint(remote.Port), "S2sRemote", null, Protocol.GpBinaryV18));
            Assert.Equal("established welcome ", webRtc.Next());
            Assert.Equal(ConnectionState.Connected, webRtc.ConnectionState);
            Assert.Equal("S2sRemote", remote.LastInitRequest.ApplicationId);

            foreach (var connect in new Action<TestOutboundPeer>[]
            {
                p => p.ConnectToServerUdp(EndPoint(remote.Port), "TestApp", 2, null, Protocol.GpBinaryV18, false),
                p => p.ConnectToServerUdp(EndPoint(remote.Port), "TestApp", null, 2, null),
            })
            {
                var peer = new TestOutboundPeer(local);
                // Each connect overload must throw once InitUdpEncryption was given these values;
                // the second overload connects in UdpEncryptionSecretsGoToTheNativePeer after
                // different values were set.
                peer.InitUdpEncryption(new byte[32], new byte[32], new uint[3]);
                Assert.Throws<ArgumentOutOfRangeException>(() => connect(peer));
            }
        }

        [Fact]
        public void RefusedAndFailedConnects()
        {
            using var local = new TestApplication();
            using var refusalHeld = new ManualResetEventSlim();
            // This remote's factory blocks for up to 10 seconds on refusalHeld and then returns
            // null, which refuses the peer; the blocking keeps the first connect pending while the
            // second call is tried.
            using var refusing = NewRemote(r =>
            {
                refusalHeld.Wait(10000);
                return null;
            });
            using var remote = NewRemote();
            var peer = new TestOutboundPeer(local, Protocol.GpBinaryV18);

            Assert.True(peer.ConnectTcp(EndPoint(refusing.Port), "TestApp"));
            // A connect made while another one is still pending on the same peer must throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => peer.ConnectTcp(EndPoint(refusing.Port), "TestApp"));
            refusalHeld.Set();
            // Once released, the refusal arrives as a disconnect, not as a failed connect.
            Assert.Equal("disconnected", peer.Next());

            // The same peer object can connect again after the refused link is gone, but not while
            // it is connected.
            Assert.True(peer.ConnectTcp(EndPoint(remote.Port), "TestApp"));
            Assert.Equal("established welcome ", peer.Next());
            Assert.Throws<InvalidOperationException>(() => peer.ConnectTcp(EndPoint(remote.Port), "TestApp"));

            // After Dispose, connects to this port fail, yet ConnectTcp still returns true; the
            // failure arrives later through OnConnectionFailed as "failed" plus the error code.
            var unused = new TestApplication();
            unused.Dispose();
            var failing = new TestOutboundPeer(local, Protocol.GpBinaryV18);
            Assert.True(failing.ConnectTcp(EndPoint(unused.Port), "TestApp"));
            Assert.StartsWith("failed", failing.Next());
        }

        [Fact]
        public void UdpEncryptionSecretsGoToTheNativePeer()
        {
            using var local = new TestApplication();
            using var remote = NewRemote();
            var peer = new TestOutboundPeer(local, Protocol.GpBinaryV18);
            var secret = new byte[] { 1, 2, 3 };
            var hmac = new byte[] { 4, 5 };

            peer.InitUdpEncryption(secret, hmac, new uint[4]);
            Assert.True(peer.ConnectToServerUdp(EndPoint(remote.Port), "TestApp", null, 2, null));
            Assert.StartsWith("established", peer.Next());

            // HostPeer is the native peer type of the host these tests run on; Assert.Equal
            // compares the arrays by content.
            var nativePeer = (HostPeer)peer.UnmanagedPeer;
            Assert.Equal(secret, nativePeer.EncryptionSecret);
            Assert.Equal(hmac, nativePeer.HmacSecret);
            // Assert.Throws needs exactly System.Exception here, so a derived exception type would
            // fail this check.
            Assert.Throws<Exception>(() => peer.InitUdpEncryption(secret, hmac, null));
        }
    }

    /// <summary>
    /// Answers requests with their parameters; request code 2 also sends them back as an event.
    /// </summary>
    internal class TestInboundPeer : InboundS2SPeer
    {
        public TestInboundPeer(InitRequest initRequest)
            : base(initRequest)
        {
        }

        protected override void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
            // The event goes out before the response, which fixes the order TestOutboundPeer
            // records: event first, then response.
            if (operationRequest.OperationCode == 2)
            {
                this.SendEvent(new EventData(2, operationRequest.Parameters), sendParameters);
            }

            this.SendOperationResponse(new OperationResponse(operationRequest.OperationCode, operationRequest.Parameters), sendParameters);
        }

        protected override void OnDisconnect(DisconnectReason reasonCode, string reasonDetail)
        {
        }
    }

    /// <summary>
    /// Records what happens to the link as text.
    /// </summary>
    internal class TestOutboundPeer : OutboundS2SPeer
    {
        /// <summary>
        /// Host callbacks add records to this thread-safe queue, and Next takes them in arrival
        /// order.
        /// </summary>
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public TestOutboundPeer(ApplicationBase application, IRpcProtocol protocol = null)
            : base(application, protocol)
        {
        }

        public string Next()
        {
            // Waits up to 10 seconds, then fails the test with "nothing received" instead of
            // blocking forever.
            Assert.True(this.received.TryTake(out var item, 10000), "nothing received");
            return item;
        }

        protected override void OnConnectionEstablished(object responseObject) => this.received.Add("established " + responseObject);

        protected override void OnConnectionFailed(int errorCode, string errorMessage) => this.received.Add("failed " + errorCode);

        protected override void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
        }

        protected override void OnDisconnect(DisconnectReason reasonCode, string reasonDetail) => this.received.Add("disconnected");

        /// <summary>
        /// Response and event records show only parameter 1, so a request with {1: "x"} under code
        /// 2 becomes "response 2 x".
        /// </summary>
        protected override void OnOperationResponse(OperationResponse operationResponse, SendParameters sendParameters) => this.received.Add($"response {operationResponse.OperationCode} {operationResponse[1]}");

        protected override void OnEvent(IEventData eventData, SendParameters sendParameters) => this.received.Add($"event {eventData.Code} {eventData.Parameters[1]}");

        protected override void OnInitializeEncryptionCompleted(InitializeEncryptionEventArgs e) => this.received.Add("encryption " + e.ReturnCode);

        /// <summary>
        /// Records "ping True" only when the echoed client time is within 10 seconds of
        /// Environment.TickCount and the server time is non-zero.
        /// </summary>
        protected override void OnPingResponse(PingResponseEventArgs e) => this.received.Add($"ping {Math.Abs(Environment.TickCount - e.PingResponse.ClientTime) < 10000 && e.PingResponse.ServerTime != 0}");
    }
}
