/*
 * Provides the server and client sides the tests use. TestApplication starts a host named
 * "TestApp", opens one listener on a loopback port and creates peers through a replaceable
 * factory, recording each init request and each accepted peer. TestPeer echoes operations and
 * messages back and signals disconnects. TestClient talks to the listener over a raw socket,
 * wrapping each payload in a 4-byte big-endian length frame and parsing replies with the chosen
 * protocol, so tests can check the bytes the host puts on the wire.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;

    using PhotonHostRuntimeInterfaces;

    using Xunit;

    /// <summary>
    /// An application on the stand-in host, listening on a free loopback port.
    /// </summary>
    internal class TestApplication : ApplicationBase, IDisposable
    {
        /// <summary>
        /// CreatePeer fills this list under a lock on the list itself; refused connections, where
        /// the factory returned null, are not added.
        /// </summary>
        public readonly List<PeerBase> Peers = new List<PeerBase>();

        private readonly Func<InitRequest, PeerBase> createPeer;

        public TestApplication(Func<InitRequest, PeerBase> createPeer = null, ListenerType listenerType = ListenerType.Tcp)
        {
            this.createPeer = createPeer ?? (r => new TestPeer(r));
            // Start runs before Listen, and the port that Listen returns is kept in Port for
            // clients to connect to.
            this.Host = new StandInHost(this, "TestApp");
            this.Host.Start();
            this.Port = this.Host.Listen(listenerType);
        }

        public StandInHost Host { get; }

        public ushort Port { get; }

        public int SetupCalls { get; private set; }

        public int TearDownCalls { get; private set; }

        public InitRequest LastInitRequest { get; private set; }

        public void Dispose()
        {
            // After Stop, connects to Port fail, which RefusedAndFailedConnects relies on.
            this.Host.Stop();
        }

        protected override PeerBase CreatePeer(InitRequest initRequest)
        {
            // Set before the factory runs, so it also records init requests that the factory
            // refuses by returning null.
            this.LastInitRequest = initRequest;
            var peer = this.createPeer(initRequest);
            if (peer != null)
            {
                lock (this.Peers)
                {
                    this.Peers.Add(peer);
                }
            }

            return peer;
        }

        /// <summary>
        /// Setup and TearDown only count their calls, so tests can check how often the host invoked
        /// them.
        /// </summary>
        protected override void Setup()
        {
            this.SetupCalls++;
        }

        protected override void TearDown()
        {
            this.TearDownCalls++;
        }
    }

    /// <summary>
    /// Answers every operation with its own parameters, unless OnRequest is set.
    /// </summary>
    internal class TestPeer : ClientPeer
    {
        public readonly ManualResetEventSlim DisconnectedEvent = new ManualResetEventSlim();

        public TestPeer(InitRequest initRequest)
            : base(initRequest)
        {
        }

        /// <summary>
        /// When set, this handler replaces the echo for every request and must send any response
        /// itself.
        /// </summary>
        public Action<OperationRequest, SendParameters> OnRequest { get; set; }

        /// <summary>
        /// A public field rather than a property, because Interlocked.Increment needs it by ref; it
        /// counts OnDisconnect calls across host threads.
        /// </summary>
        public int DisconnectCalls;

        /// <summary>
        /// Hides the base member with a public one so tests can read and replace the peer's inbound
        /// controller.
        /// </summary>
        public new InboundController PrivateInboundController
        {
            get => base.PrivateInboundController;
            set => base.PrivateInboundController = value;
        }

        protected override void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
            if (this.OnRequest != null)
            {
                this.OnRequest(operationRequest, sendParameters);
                return;
            }

            this.SendOperationResponse(new OperationResponse(operationRequest.OperationCode, operationRequest.Parameters), sendParameters);
        }

        protected override void OnMessage(object message, SendParameters sendParameters)
        {
            // Messages go back unchanged to the sender.
            this.SendMessage(message, sendParameters);
        }

        protected override void OnDisconnect(DisconnectReason reasonCode, string reasonDetail)
        {
            Interlocked.Increment(ref this.DisconnectCalls);
            // DisconnectedEvent lets a test wait for the disconnect instead of polling
            // DisconnectCalls.
            this.DisconnectedEvent.Set();
        }
    }

    /// <summary>
    /// A client as a user writes one: a socket, the frame of the host, the protocol's own writer.
    /// </summary>
    internal sealed class TestClient : IDisposable
    {
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

        public TestClient(ushort port, IRpcProtocol protocol = null)
        {
            this.Protocol = protocol ?? Photon.SocketServer.Protocol.GpBinaryV18;
            // The 10-second receive timeout makes a missing reply fail the test with a
            // SocketException rather than hang.
            this.socket.ReceiveTimeout = 10000;
            this.socket.Connect("127.0.0.1", port);
        }

        public IRpcProtocol Protocol { get; }

        /// <summary>
        /// Connects with an InitV3 request and returns the init response.
        /// </summary>
        public static TestClient ConnectV3(ushort port, object initObject = null, IRpcProtocol protocol = null)
        {
            var client = new TestClient(port, protocol);
            client.Send(client.Protocol.SerializeInitRequestV3("TestApp", new Version(1, 2, 3, 4), 1, 2, false, initObject));
            var response = client.ReceiveInitV3Response();
            Assert.Equal(0, response.ErrorCode);
            return client;
        }

        public void Send(byte[] payload)
        {
            // The frame holds a 4-byte big-endian payload length, then the payload; a 3-byte
            // payload becomes 00 00 00 03 followed by its three bytes.
            var frame = new byte[payload.Length + 4];
            BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            this.socket.Send(frame);
        }

        public void SendRequest(byte code, Dictionary<byte, object> parameters = null)
        {
            // A null parameter dictionary is sent as an empty one.
            this.Send(this.Protocol.SerializeOperationRequest(new OperationRequest(code, parameters ?? new Dictionary<byte, object>()), default(SerializeSetup)));
        }

        /// <summary>
        /// Returns the next frame, or null when the server closed the connection.
        /// </summary>
        public byte[] Receive()
        {
            var length = new byte[4];
            // A close before any header byte is a normal end and yields null; a close inside the
            // payload fails the test.
            if (!this.ReadExactly(length))
            {
                return null;
            }

            // The length prefix sizes the buffer; a length of 0 gives an empty array, since
            // ReadExactly then returns true without reading.
            var data = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            Assert.True(this.ReadExactly(data), "connection closed within a frame");
            return data;
        }

        public byte[] Receive(RtsMessageType messageType)
        {
            var data = this.Receive();
            Assert.NotNull(data);
            // Checks the header's message type before the typed readers below parse the body from
            // HeaderSize onward.
            Assert.True(this.Protocol.TryParseMessageHeader(data, out var header));
            Assert.Equal(messageType, header.MessageType);
            return data;
        }

        public InitV3Response ReceiveInitV3Response()
        {
            var data = this.Receive(RtsMessageType.InitResponse);
            Assert.True(Photon.SocketServer.Protocol.TryParseInitV3Response(data, this.Protocol.HeaderSize, this.Protocol, default(SerializeSetup), out var response));
            return response;
        }

        public OperationResponse ReceiveResponse()
        {
            var data = this.Receive(RtsMessageType.OperationResponse);
            Assert.True(this.Protocol.TryParseOperationResponse(data, this.Protocol.HeaderSize, default(SerializeSetup), out var response, out var error), error);
            return response;
        }

        public EventData ReceiveEvent()
        {
            var data = this.Receive(RtsMessageType.Event);
            Assert.True(this.Protocol.TryParseEventData(data, this.Protocol.HeaderSize, default(SerializeSetup), out var eventData, out var error), error);
            return eventData;
        }

        public DisconnectMessage ReceiveDisconnectMessage()
        {
            var data = this.Receive(RtsMessageType.DisconnectMessage);
            Assert.True(this.Protocol.TryParseDisconnectMessage(data, this.Protocol.HeaderSize, default(SerializeSetup), out var message, out var error), error);
            return message;
        }

        public void Dispose()
        {
            this.socket.Dispose();
        }

        private bool ReadExactly(byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                // Socket.Receive may return fewer bytes than asked for, so the loop continues at
                // the offset read so far; 0 means the other side closed the connection.
                var n = this.socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                if (n == 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }
    }
}
