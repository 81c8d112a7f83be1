/*
 * Runs the server's client connection path end to end. Each test builds a TestApplication,
 * sometimes with a factory that looks at each init request and decides which peer to create, if
 * any. TestClient sockets then connect to the application's port. Clients send init requests,
 * operation requests, messages and hand-patched frames, and the tests read back init responses,
 * operation responses, events and disconnect messages. Inbound controllers attached to peers apply
 * size, operation and message limits, and the tests check which violations answer with a code and
 * which end the connection.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;

    using Xunit;

    /// <summary>
    /// Clients connect to an application on the stand-in host, send operations, get responses and
    /// events, and disconnect.
    /// </summary>
    public class ClientPeerTests
    {
        /// <summary>
        /// A shared parameter set with one string value and one int value; tests compare it with
        /// what comes back, so the round trip must keep both keys and both value types.
        /// </summary>
        private static readonly Dictionary<byte, object> SomeParameters = new Dictionary<byte, object> { { 1, "a" }, { 2, 5 } };

        [Fact]
        public void StartAndStop()
        {
            // Constructing the application is enough to start it; there is no separate start call
            // before Running is checked.
            var app = new TestApplication();
            Assert.True(app.Running);
            Assert.Same(app, ApplicationBase.Instance);
            Assert.Equal(1, app.SetupCalls);

            // Dispose stops the application; Setup and TearDown each counting exactly one call
            // shows neither ran twice.
            app.Dispose();
            Assert.False(app.Running);
            Assert.Equal(1, app.TearDownCalls);
        }

        [Fact]
        public void InitV3ConnectCarriesInitAndResponseObjects()
        {
            // The factory gets the init request, builds a response object from the client's init
            // object, and returns the peer; that response object travels back in the V3 init
            // response.
            using var app = new TestApplication(r =>
            {
                r.ResponseObject = "welcome " + r.InitObject;
                return new TestPeer(r);
            });
            using var client = new TestClient(app.Port);

            client.Send(client.Protocol.SerializeInitRequestV3("TestApp", new Version(1, 2, 3, 4), 1, 2, false, "guest"));
            var response = client.ReceiveInitV3Response();

            Assert.Equal(0, response.ErrorCode);
            Assert.Equal("welcome guest", response.ResponseObject);
            // LastInitRequest holds the request as the server parsed it, so the id and the full
            // four-part version are checked on the server side.
            Assert.Equal("TestApp", app.LastInitRequest.ApplicationId);
            Assert.Equal(new Version(1, 2, 3, 4), app.LastInitRequest.ClientVersion);

            // An empty app name still leaves its length byte before the token length.
            using var unnamed = new TestClient(app.Port);
            unnamed.Send(unnamed.Protocol.SerializeInitRequestV3(string.Empty, new Version(1, 0), 1, 2, false, "guest"));
            Assert.Equal("welcome guest", unnamed.ReceiveInitV3Response().ResponseObject);
            Assert.Equal(string.Empty, app.LastInitRequest.ApplicationId);
        }

        [Fact]
        public void InitV2Connect()
        {
            using var app = new TestApplication();
            using var client = new TestClient(app.Port);

            client.Send(client.Protocol.SerializeInitRequest("TestApp", new Version(1, 2, 3)));
            // The V2 reply is read as an InitResponse frame and compared byte for byte.
            var data = client.Receive(RtsMessageType.InitResponse);

            Assert.Equal(new byte[] { 243, 1, 0 }, data);
            // The peer is registered even though the V2 path sends no V3 init response.
            Assert.Single(app.Peers);
        }

        [Fact]
        public void RejectedConnectsGetTheDisconnectMessageAndAreClosed()
        {
            // Chooses by major version: 2 creates a peer but rejects it with code -7 and a delay
            // of 1000, 3 returns null so no peer is made, and every other version is accepted.
            using var app = new TestApplication(r =>
            {
                if (r.ClientVersion.Major == 2)
                {
                    r.RejectWithDelayedResponse(-7, "not ready", 1000);
                    return new TestPeer(r);
                }

                return r.ClientVersion.Major == 3 ? null : new TestPeer(r);
            });
            var protocol = Protocol.GpBinaryV18;
            var longAppName = protocol.SerializeInitRequestV3("App", new Version(1, 0), 1, 1, false);
            // Overwrites byte 10 of an otherwise valid request with 200; the expected code for
            // this request is InvalidOperationParameter.
            longAppName[10] = 200;
            // Six cases in order: a V2 id and a V3 app name with characters that are not accepted,
            // the patched request, version 3, version 2, and a request that carries a one-byte
            // token.
            var requests = new[]
            {
                protocol.SerializeInitRequest("bad!id", new Version(1, 0)),
                protocol.SerializeInitRequestV3("bad app!", new Version(1, 0), 1, 1, false),
                longAppName,
                protocol.SerializeInitRequestV3("App", new Version(3, 0), 1, 1, false),
                protocol.SerializeInitRequestV3("App", new Version(2, 0), 1, 1, false),
                protocol.SerializeInitRequestV3("App", new Version(1, 0), 1, 1, false, null, new byte[] { 1 }),
            };

            // One client per request, so each rejection is seen on its own connection.
            var clients = requests.Select(r => new TestClient(app.Port)).ToArray();
            // The clock starts before any send, so the delayed rejection counts toward the
            // measured time; the test checks for at least 900 ms.
            var start = DateTime.UtcNow;
            for (var i = 0; i < clients.Length; i++)
            {
                clients[i].Send(requests[i]);
            }

            // The receives run in order and each one blocks, so the delayed rejection holds up the
            // total.
            var messages = clients.Select(c => c.ReceiveDisconnectMessage()).ToArray();
            Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(900));
            // A null from the factory gives code 0, the delayed rejection gives its own -7, and
            // every other case gives InvalidOperationParameter.
            Assert.Equal(new short[] { ErrorCode.InvalidOperationParameter, ErrorCode.InvalidOperationParameter, ErrorCode.InvalidOperationParameter, 0, -7, ErrorCode.InvalidOperationParameter }, messages.Select(m => m.Code));
            Assert.Contains("does not accept", messages[5].Message);
            // After its disconnect message each connection is closed, so every further Receive
            // returns null.
            Assert.All(clients, c => Assert.Null(c.Receive()));
        }

        [Fact]
        public void OperationRequestIsAnswered()
        {
            using var app = new TestApplication();
            using var client = TestClient.ConnectV3(app.Port);

            // The default TestPeer answers with the same operation code, return code 0 and the
            // parameters it received.
            client.SendRequest(10, SomeParameters);
            var response = client.ReceiveResponse();

            Assert.Equal(10, response.OperationCode);
            Assert.Equal(0, response.ReturnCode);
            Assert.Equal(SomeParameters, response.Parameters);
        }

        [Fact]
        public void EventsReachOnePeerAndManyPeers()
        {
            using var app = new TestApplication();
            var clients = Enumerable.Range(0, 3).Select(i => TestClient.ConnectV3(app.Port)).ToArray();
            // The index pairing of peers with clients relies on app.Peers keeping the order in
            // which the clients connected.
            var peers = app.Peers.ToArray();

            peers[0].SendEvent(new EventData(7, SomeParameters), new SendParameters());
            Assert.Equal(SomeParameters, clients[0].ReceiveEvent().Parameters);

            // The wrapper counts Serialize calls; sending to three peers is expected to serialize
            // once and reuse the bytes.
            var counting = new CountingEventData(new EventData(8, SomeParameters));
            EventData.SendTo(counting, peers, new SendParameters());
            Assert.All(clients, c => Assert.Equal(8, c.ReceiveEvent().Code));
            Assert.Equal(1, counting.SerializeCalls);

            var cached = new byte[] { 243, 4, 9, 0 };
            // SerializedEventData holds bytes already built for one protocol, and clients get
            // exactly those bytes, not a new serialization of event 9.
            var serialized = new SerializedEventData(new EventData(9), Protocol.GpBinaryV18, cached);
            // Only the first two peers are sent to; the third client is never read.
            EventData.SendTo(serialized, peers.Take(2), new SendParameters());
            Assert.Equal(cached, clients[0].Receive());
            Assert.Equal(cached, clients[1].Receive());
        }

        [Fact]
        public void MessageSizeLimitDisconnectsUnlessOnlyLogged()
        {
            // Runs once with limits enforced and once with violations only logged.
            foreach (var onlyLog in new[] { false, true })
            {
                // The 100-character string alone is over the 50-byte message limit.
                using var app = new TestApplication(r => new TestPeer(r) { PrivateInboundController = new InboundController { MaxMessageSizeLimit = 50, OnlyLogLimitsViolations = onlyLog } });
                using var client = TestClient.ConnectV3(app.Port);

                client.SendRequest(1, new Dictionary<byte, object> { { 1, new string('x', 100) } });

                if (onlyLog)
                {
                    Assert.Equal(1, client.ReceiveResponse().OperationCode);
                }
                else
                {
                    // When enforced, the oversized request gets no response: the client gets
                    // OperationDenied as a disconnect code and the connection closes.
                    Assert.Equal(ErrorCode.OperationDenied, client.ReceiveDisconnectMessage().Code);
                    Assert.Null(client.Receive());
                }
            }
        }

        [Fact]
        public void OperationLimitsAnswerWithTheirCodes()
        {
            var controller = new InboundController(1, 5, 0, 10);
            // Operation 1 gets a limit from OperationLimits(int.MaxValue, 1) that the repeated
            // requests below are expected to exceed.
            controller.SetupOperationLimits(1, new OperationLimits(int.MaxValue, 1));
            // Operation 2 is blocked outright; it is answered with a return code, and the
            // connection stays open.
            controller.BlockOperation(2);
            using var app = new TestApplication(r => new TestPeer(r) { PrivateInboundController = controller });
            using var client = TestClient.ConnectV3(app.Port);

            client.SendRequest(2);
            Assert.Equal(-37, client.ReceiveResponse().ReturnCode);

            var codes = new List<short>();
            // Requests go out one at a time and each waits for its answer; the first is accepted
            // with 0, and by the twentieth the limit answers -35.
            for (var i = 0; i < 20; i++)
            {
                client.SendRequest(1);
                codes.Add(client.ReceiveResponse().ReturnCode);
            }

            Assert.Equal(0, codes.First());
            Assert.Equal(-35, codes.Last());
        }

        [Fact]
        public void MessagesReachTheHandlerUnlessBlocked()
        {
            var blocked = new InboundController();
            blocked.SetupMessagesLimits(MessagesLimits.BlockMessages());
            // A peer for app id "Blocked" gets a controller that blocks messages; every other peer
            // gets the protocol's default controller.
            using var app = new TestApplication(r => new TestPeer(r) { PrivateInboundController = r.ApplicationId == "Blocked" ? blocked : Protocol.InboundController });
            using var client = TestClient.ConnectV3(app.Port);

            client.Send(client.Protocol.SerializeMessage("ping", default(SerializeSetup)));
            var data = client.Receive(RtsMessageType.Message);
            // Parsing starts at offset 2, skipping the frame's first two bytes, and the echoed
            // message must equal the one sent.
            Assert.True(client.Protocol.TryParse(data, 2, data.Length - 2, out var message, out _, default(SerializeSetup)));
            Assert.Equal("ping", message);

            using var blockedClient = new TestClient(app.Port);
            blockedClient.Send(blockedClient.Protocol.SerializeInitRequestV3("Blocked", new Version(1, 0), 1, 1, false));
            blockedClient.ReceiveInitV3Response();
            blockedClient.Send(blockedClient.Protocol.SerializeMessage("ping", default(SerializeSetup)));
            // On the blocked peer the message is not echoed; the connection ends with code -42.
            Assert.Equal(-42, blockedClient.ReceiveDisconnectMessage().Code);
        }

        [Fact]
        public void DisconnectsFromClientAndServer()
        {
            using var app = new TestApplication();
            // Not inside a using, because the test disposes it itself to close from the client
            // side.
            var client = TestClient.ConnectV3(app.Port);
            var peer = (TestPeer)app.Peers[0];
            client.Dispose();
            // The peer signals the client-side close through DisconnectedEvent; the wait is capped
            // at 5000 ms.
            Assert.True(peer.DisconnectedEvent.Wait(5000));

            using var client2 = TestClient.ConnectV3(app.Port);
            // Index 1 is the second peer created, so this relies on the first entry still being in
            // the list after it disconnected.
            var peer2 = (TestPeer)app.Peers[1];
            // A server-side Disconnect delivers its code and text to the client before the socket
            // closes.
            peer2.Disconnect(-99, "bye");
            var message = client2.ReceiveDisconnectMessage();
            Assert.Equal(-99, message.Code);
            Assert.Equal("bye", message.Message);
            Assert.Null(client2.Receive());
            Assert.True(peer2.DisconnectedEvent.Wait(5000));
            // Each peer's disconnect handling ran exactly once, whichever side closed.
            Assert.Equal(1, peer.DisconnectCalls);
            Assert.Equal(1, peer2.DisconnectCalls);
        }

        [Fact]
        public void DataContractReadsTypedMembersAndReportsMissingOnes()
        {
            // The factory assigns the captured variable before any request can arrive, so
            // OnRequest replies through the peer that received the request.
            TestPeer peer = null;
            using var app = new TestApplication(r => peer = new TestPeer(r)
            {
                OnRequest = (request, sendParameters) =>
                {
                    var operation = new NameOperation(Protocol.GpBinaryV18, request);
                    // On success the debug message is Name followed by Count; otherwise it is the
                    // binding error text, and the return code is -1.
                    var response = new OperationResponse(request.OperationCode) { ReturnCode = (short)(operation.IsValid ? 0 : -1), DebugMessage = operation.IsValid ? operation.Name + operation.Count : operation.GetErrorMessage() };
                    peer.SendOperationResponse(response, sendParameters);
                },
            });
            using var client = TestClient.ConnectV3(app.Port);

            client.SendRequest(3, new Dictionary<byte, object> { { 1, "x" }, { 2, 4 } });
            Assert.Equal("x4", client.ReceiveResponse().DebugMessage);

            // Leaving out parameter 1 leaves Name unset, and the error text is expected to name
            // it.
            client.SendRequest(3, new Dictionary<byte, object> { { 2, 4 } });
            var response = client.ReceiveResponse();
            Assert.Equal(-1, response.ReturnCode);
            Assert.Contains("Name", response.DebugMessage);
        }

        /// <summary>
        /// Binds parameter 1 to Name and parameter 2 to Count; neither is marked optional.
        /// </summary>
        private class NameOperation : Operation
        {
            public NameOperation(IRpcProtocol protocol, OperationRequest request)
                : base(protocol, request)
            {
            }

            [DataMember(Code = 1)]
            public string Name { get; set; }

            [DataMember(Code = 2)]
            public int Count { get; set; }
        }

        /// <summary>
        /// Passes Code, Parameters and Serialize through to the wrapped event and counts Serialize
        /// calls, so a test can see how many times a broadcast serializes.
        /// </summary>
        private class CountingEventData : IEventData
        {
            private readonly IEventData eventData;

            public CountingEventData(IEventData eventData)
            {
                this.eventData = eventData;
            }

            public int SerializeCalls { get; private set; }

            public byte Code => this.eventData.Code;

            public Dictionary<byte, object> Parameters => this.eventData.Parameters;

            public byte[] Serialize(IRpcProtocol protocol, SerializeSetup setup)
            {
                this.SerializeCalls++;
                return this.eventData.Serialize(protocol, setup);
            }
        }
    }
}
