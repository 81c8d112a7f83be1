namespace Photon.SocketServer
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using ExitGames.Concurrency.Fibers;
    using ExitGames.Logging;

    using Photon.SocketServer.Diagnostics;
    using Photon.SocketServer.Operations;
    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Security;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// The managed side of one connection: dispatches received messages to the handlers of the
    /// subclass and sends responses, events and messages with the peer's protocol. Received
    /// messages and the disconnect are handled one at a time on the <see cref="RequestFiber"/>.
    /// </summary>
    public abstract class PeerBase : IDisposable
    {
        #region Constants and Fields

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Limit violations of all peers are logged at most once per 10 seconds.
        /// </summary>
        private static readonly LogCountGuard limitsLogGuard = new LogCountGuard(TimeSpan.FromSeconds(10), 1);

        /// <summary>
        /// The custom types of this peer, asked before the global ones; null when it has none.
        /// </summary>
        protected CustomTypeCache privateCustomTypeCache;

        private readonly object syncRoot = new object();

        private InboundController privateInboundController;

        private PeerMetaDataContext peerMetaDataContext;

        #endregion

        #region Constructors and Destructors

        protected PeerBase(InitRequest initRequest)
            : this(initRequest.Protocol, initRequest.PhotonPeer, ConnectionState.Initializing, initRequest.RequestFiber)
        {
            this.ClientVersion = initRequest.ClientVersion;
        }

        protected PeerBase(IRpcProtocol protocol, IPhotonPeer unmanagedPeer, ConnectionState connectionState)
            : this(protocol, unmanagedPeer, connectionState, null)
        {
        }

        private PeerBase(IRpcProtocol protocol, IPhotonPeer unmanagedPeer, ConnectionState connectionState, IFiber requestFiber)
        {
            if (requestFiber == null)
            {
                requestFiber = new PoolFiber();
                requestFiber.Start();
            }

            this.Protocol = protocol;
            this.UnmanagedPeer = unmanagedPeer;
            this.ConnectionState = connectionState;
            this.RequestFiber = requestFiber;
            this.DisposeOnDisconnect = true;
            this.PrivateInboundController = Photon.SocketServer.Protocol.InboundController;
        }

        #endregion

        #region Properties

        public IPhotonPeer UnmanagedPeer { get; protected set; }

        public ConnectionState ConnectionState { get; protected set; }

        public IRpcProtocol Protocol { get; protected set; }

        public Version ClientVersion { get; protected set; }

        public NetworkProtocolType NetworkProtocol => PeerTypeToNetworkProtocolType(this.UnmanagedPeer.GetPeerType());

        public string RemoteIP => this.UnmanagedPeer.GetRemoteIP();

        public int RemotePort => this.UnmanagedPeer.GetRemotePort();

        public string LocalIP => this.UnmanagedPeer.GetLocalIP();

        public int LocalPort => this.UnmanagedPeer.GetLocalPort();

        /// <summary>
        /// The fiber on which the received messages of this peer are handled.
        /// </summary>
        public IFiber RequestFiber { get; }

        /// <summary>
        /// Gets or sets whether the peer is disposed after its disconnect was handled (default true).
        /// </summary>
        public bool DisposeOnDisconnect { get; protected set; }

        /// <summary>
        /// The limits that apply to this peer; by default the shared Protocol.InboundController.
        /// The rate counters are the peer's own.
        /// </summary>
        public InboundController PrivateInboundController
        {
            get
            {
                return this.privateInboundController;
            }

            protected set
            {
                this.privateInboundController = value;
                this.peerMetaDataContext = new PeerMetaDataContext(value);
            }
        }

        protected object SyncRoot => this.syncRoot;

        /// <summary>
        /// The peer's custom types and limits, for serializing and parsing its messages.
        /// </summary>
        private protected SerializeSetup SerializeSetup => new SerializeSetup(this.privateCustomTypeCache, this.privateInboundController);

        /// <summary>
        /// How often the disconnect of the current connection was reported; OnDisconnect runs on the first.
        /// </summary>
        protected int OnDiconnectCount { get; set; }

        /// <summary>
        /// The cipher of encrypted messages, set by the key exchange; null before it.
        /// </summary>
        internal ICryptoProvider CryptoProvider { get; set; }

        #endregion

        #region Public Methods

        public SendResult SendOperationResponse(OperationResponse operationResponse, SendParameters sendParameters)
        {
            var data = this.Protocol.SerializeOperationResponse(operationResponse, this.SerializeSetup);
            return this.SendData(data, sendParameters);
        }

        public SendResult SendEvent(IEventData eventData, SendParameters sendParameters)
        {
            var data = eventData.Serialize(this.Protocol, this.SerializeSetup);
            return this.SendData(data, sendParameters);
        }

        public SendResult SendMessage(object message, SendParameters sendParameters)
        {
            var data = this.Protocol.SerializeMessage(message, this.SerializeSetup);
            return this.SendData(data, sendParameters);
        }

        /// <summary>
        /// Closes the connection gracefully.
        /// </summary>
        public void Disconnect()
        {
            this.UnmanagedPeer.DisconnectClient();
        }

        /// <summary>
        /// Sends a disconnect message with the code, then closes the connection gracefully.
        /// </summary>
        public void Disconnect(int errorCode, string errorMessage = "", Dictionary<byte, object> parameters = null)
        {
            var message = new DisconnectMessage((short)errorCode, errorMessage, parameters);
            this.SendData(this.Protocol.SerializeDisconnectMessage(message, this.SerializeSetup), new SendParameters());
            this.Disconnect();
        }

        /// <summary>
        /// Closes the connection at once.
        /// </summary>
        public void AbortClient()
        {
            this.UnmanagedPeer.AbortClient();
        }

        /// <summary>
        /// The current and peak rates (per second) of the peer's message and operation counters.
        /// </summary>
        public string GetHistograms()
        {
            var builder = new StringBuilder();
            var context = this.peerMetaDataContext;
            AppendRates(builder, "Msgs", context.MessagesRateCounter, context.MessagesDataRateCounter);
            var controller = this.privateInboundController;
            for (var i = 0; controller.Operations != null && i < controller.OpsRangeLen; i++)
            {
                ref var item = ref context.GetContextItem(i);
                AppendRates(builder, "Op" + (controller.OpsStart + i), item.MsgRateCounter, item.DataRateCounter);
                if (item.MaxOpSize != 0)
                {
                    builder.Append(",maxSize:").Append(item.MaxOpSize);
                }
            }

            return builder.ToString();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return $"{this.GetType().Name}({this.UnmanagedPeer?.GetConnectionID()}, {this.ConnectionState})";
        }

        #endregion

        #region Methods

        internal static NetworkProtocolType PeerTypeToNetworkProtocolType(PeerType peerType)
        {
            switch (peerType)
            {
                case PeerType.Tcp:
                    return NetworkProtocolType.Tcp;
                case PeerType.Udp:
                    return NetworkProtocolType.Udp;
                case PeerType.WebSocket:
                    return NetworkProtocolType.WebSocket;
                case PeerType.WebRTC:
                    return NetworkProtocolType.WebRTC;
                case PeerType.Rest:
                    return NetworkProtocolType.Rest;
                default:
                    return NetworkProtocolType.Unknown;
            }
        }

        /// <summary>
        /// Answers the init request and marks the peer connected.
        /// </summary>
        internal void Initialize(InitRequest initRequest)
        {
            var data = initRequest.IsInitV3Used
                ? this.Protocol.SerializeInitV3Response(initRequest.InitResponse, this.SerializeSetup)
                : this.Protocol.SerializeInitResponse(initRequest.ResponseObject, this.SerializeSetup);

            lock (this.syncRoot)
            {
                this.ConnectionState = ConnectionState.Connected;
            }

            this.SendData(data, new SendParameters { Flush = true });
        }

        internal virtual void OnReceiveInternal(byte[] data, SendParameters sendParameters, int rtt, int rttVariance, int numFailures)
        {
            if (!this.Protocol.TryParseMessageHeader(data, out var header))
            {
                log.Warn(limitsLogGuard, $"Received data without a valid header. p:{this}");
                return;
            }

            int offset = header.SizeInBytes;
            if (header.IsEncrypted)
            {
                data = this.CryptoProvider?.Decrypt(data, offset, data.Length - offset);
                if (data == null)
                {
                    log.Warn(limitsLogGuard, $"Refused an encrypted message that cannot be decrypted; encryption initialized: {this.CryptoProvider != null}. p:{this}");
                    return;
                }

                offset = 0;
                sendParameters.Encrypted = true;
            }

            switch (header.MessageType)
            {
                case RtsMessageType.Operation:
                    this.HandleOperationRequest(data, offset, sendParameters);
                    break;

                case RtsMessageType.InternalOperationRequest:
                    this.HandleInternalOperationRequest(data, offset, sendParameters);
                    break;

                case RtsMessageType.Message:
                case RtsMessageType.RawMessage:
                    this.HandleMessage(header.MessageType, data, offset, sendParameters);
                    break;

                default:
                    this.OnReceiveMessage(header.MessageType, data, offset, sendParameters);
                    break;
            }
        }

        /// <summary>
        /// Handles the message types that a client peer does not expect; it logs them.
        /// </summary>
        internal virtual void OnReceiveMessage(RtsMessageType messageType, byte[] data, int offset, SendParameters sendParameters)
        {
            log.WarnFormat("Unexpected message type {0}. p:{1}", messageType, this);
        }

        internal virtual void OnApplicationDisconnect(DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
        {
            lock (this.syncRoot)
            {
                if (this.ConnectionState != ConnectionState.Disposed)
                {
                    this.ConnectionState = ConnectionState.Disconnected;
                }
            }

            if (++this.OnDiconnectCount != 1)
            {
                return;
            }

            ManagedCorePerformanceCounters.Peers.Decrement();
            try
            {
                this.OnDisconnect(reasonCode, reasonDetail);
            }
            finally
            {
                if (this.DisposeOnDisconnect)
                {
                    this.Dispose();
                }
            }
        }

        internal void OnSendBufferEmptyInternal()
        {
            this.OnSendBufferEmpty();
        }

        /// <summary>
        /// Sends a serialized message on the native peer. An encrypted send encrypts what follows
        /// the header and sets the header's encryption bit (bit 7 of its second byte).
        /// </summary>
        internal SendResult SendData(byte[] data, SendParameters sendParameters)
        {
            if (sendParameters.Encrypted)
            {
                if (this.CryptoProvider == null)
                {
                    return SendResult.EncryptionNotSupported;
                }

                var headerSize = this.Protocol.HeaderSize;
                var encrypted = this.CryptoProvider.Encrypt(data, headerSize, data.Length - headerSize);
                var message = new byte[headerSize + encrypted.Length];
                Buffer.BlockCopy(data, 0, message, 0, headerSize);
                Buffer.BlockCopy(encrypted, 0, message, headerSize, encrypted.Length);
                message[1] |= 0x80;
                data = message;
            }

            var result = this.UnmanagedPeer.Send(data, SendParameters.ToMessageReliability(sendParameters.DeliveryMode), sendParameters.ChannelId, this.Protocol.MessageContentType);
            if (sendParameters.Flush)
            {
                this.UnmanagedPeer.Flush();
            }

            return (SendResult)result;
        }

        protected abstract void OnOperationRequest(OperationRequest operationRequest, SendParameters sendParameters);

        protected abstract void OnDisconnect(DisconnectReason reasonCode, string reasonDetail);

        /// <summary>
        /// Called for a message (one value, or the bytes of a raw message); it ignores it.
        /// </summary>
        protected virtual void OnMessage(object message, SendParameters sendParameters)
        {
        }

        protected virtual void OnSendBufferEmpty()
        {
        }

        protected void Trace(bool enabled, string tag)
        {
            this.UnmanagedPeer.Trace(enabled ? 1u : 0u, tag);
        }

        protected void GetTraceStatus(out int traceOptions, out int enableOptions, out string tag)
        {
            this.UnmanagedPeer.GetTraceStatus(out uint options, out uint enabled, out tag);
            traceOptions = (int)options;
            enableOptions = (int)enabled;
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (this.syncRoot)
            {
                this.ConnectionState = ConnectionState.Disposed;
            }
        }

        private static void AppendRates(StringBuilder builder, string name, TimeIntervalCounterLF rate, TimeIntervalCounterLF dataRate)
        {
            if (rate != null || dataRate != null)
            {
                builder.AppendFormat("{0}{1}:rate {2}/{3},dataRate {4}/{5}", builder.Length == 0 ? string.Empty : "; ", name, rate?.Value >> 3, rate?.Max >> 3, dataRate?.Value >> 3, dataRate?.Max >> 3);
            }
        }

        /// <summary>
        /// Checks the operation limits and hands the request to OnOperationRequest. A violation or a
        /// parse error is answered with an operation response carrying its code, unless the limits
        /// are only logged.
        /// </summary>
        private void HandleOperationRequest(byte[] data, int offset, SendParameters sendParameters)
        {
            var controller = this.privateInboundController;
            if (!this.Protocol.TryParseOperationRequest(data, offset, this.SerializeSetup, out var request, out var errorCode, out var errorMsg))
            {
                log.Warn(limitsLogGuard, $"Failed to parse operation request. code:{errorCode}, msg:{errorMsg}, p:{this}");
                this.SendOperationResponse(new OperationResponse(request?.OperationCode ?? 0) { ReturnCode = errorCode != 0 ? errorCode : ErrorCode.InvalidOperationParameter, DebugMessage = errorMsg }, sendParameters);
                return;
            }

            if (errorCode != 0)
            {
                log.Warn(limitsLogGuard, $"Operation request exceeds parameter limits. code:{errorCode}, msg:{errorMsg}, p:{this}");
            }

            if (!controller.CheckOperationLimits(this.peerMetaDataContext, request.OperationCode, data.Length - offset, out errorCode, out errorMsg))
            {
                if (!controller.OnlyLogLimitsViolations)
                {
                    this.SendOperationResponse(new OperationResponse(request.OperationCode) { ReturnCode = errorCode, DebugMessage = errorMsg }, sendParameters);
                    return;
                }

                log.Warn(limitsLogGuard, $"{errorMsg}. p:{this}, hist:{this.GetHistograms()}");
            }

            this.OnOperationRequest(request, sendParameters);
        }

        /// <summary>
        /// Answers the internal operations: the key exchange (the peer keeps the derived cipher) and
        /// ping (the client's time stamp with the server's).
        /// </summary>
        private void HandleInternalOperationRequest(byte[] data, int offset, SendParameters sendParameters)
        {
            if (!this.Protocol.TryParseOperationRequest(data, offset, this.SerializeSetup, out var request, out _, out var errorMsg))
            {
                log.Warn(limitsLogGuard, $"Failed to parse internal operation request. msg:{errorMsg}, p:{this}");
                return;
            }

            OperationResponse Error(string message) => new OperationResponse(request.OperationCode) { ReturnCode = ErrorCode.InvalidOperationParameter, DebugMessage = message };
            OperationResponse response;
            switch ((InternalOperationCodes)request.OperationCode)
            {
                case InternalOperationCodes.InitEncryption:
                    var initEncryption = new InitEncryptionRequest(this.Protocol, request);
                    response = !initEncryption.IsValid ? Error(initEncryption.GetErrorMessage()) : this.InitEncryption(initEncryption) ?? Error("Invalid client key");
                    break;

                case InternalOperationCodes.Ping:
                    var ping = new PingRequest(this.Protocol, request);
                    response = ping.IsValid ? new OperationResponse(request.OperationCode, new PingResponse(ping.ClientTimeStamp, Environment.TickCount)) : Error(ping.GetErrorMessage());
                    break;

                default:
                    response = Error($"Unknown internal operation {request.OperationCode}");
                    break;
            }

            this.SendData(this.Protocol.SerializeInternalOperationResponse(response, this.SerializeSetup), sendParameters);
        }

        /// <summary>
        /// Derives the key from the client's key; null when the client key is invalid.
        /// </summary>
        private OperationResponse InitEncryption(InitEncryptionRequest request)
        {
            using (var keyExchange = new DiffieHellmanKeyExchange())
            {
                if (!keyExchange.DeriveSharedKey(request.ClientKey))
                {
                    return null;
                }

                this.CryptoProvider = keyExchange.GetCryptoProvider((EncryptionMethod)request.Mode);
                return new OperationResponse(request.Code, new InitEncryptionResponse { ServerKey = keyExchange.PublicKey });
            }
        }

        /// <summary>
        /// Checks the message limits and hands the message to OnMessage. A violation disconnects
        /// the peer with its code, unless the limits are only logged.
        /// </summary>
        private void HandleMessage(RtsMessageType messageType, byte[] data, int offset, SendParameters sendParameters)
        {
            var controller = this.privateInboundController;
            if (!controller.CheckMessageLimits(this.peerMetaDataContext, data.Length - offset, out var errorCode, out var errorMsg))
            {
                if (!controller.OnlyLogLimitsViolations)
                {
                    log.Warn(limitsLogGuard, $"{errorMsg}. p:{this}");
                    this.Disconnect(errorCode, errorMsg);
                    return;
                }

                log.Warn(limitsLogGuard, $"{errorMsg}. p:{this}, hist:{this.GetHistograms()}");
            }

            object message;
            if (messageType == RtsMessageType.RawMessage)
            {
                var raw = new byte[data.Length - offset];
                Buffer.BlockCopy(data, offset, raw, 0, raw.Length);
                message = raw;
            }
            else if (!this.Protocol.TryParse(data, offset, data.Length - offset, out message, out errorMsg, this.SerializeSetup))
            {
                log.Warn(limitsLogGuard, $"Failed to parse message. msg:{errorMsg}, p:{this}");
                return;
            }

            this.OnMessage(message, sendParameters);
        }

        #endregion
    }
}
