namespace Photon.SocketServer.ServerToServer
{
    using System;

    using ExitGames.Logging;

    using Photon.SocketServer.Operations;
    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Security;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// Base of the server-to-server peers: besides answering requests like any peer, it sends
    /// operation requests and hands the operation responses and events it receives to the
    /// handlers of the subclass.
    /// </summary>
    public abstract class S2SPeerBase : PeerBase
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The key exchange that InitializeEncryption started, until the other server answers.
        /// </summary>
        private IDiffieHellmanKeyExchange keyExchange;

        [Obsolete("Use OutboundS2SPeer to connect servers")]
        protected S2SPeerBase(InitResponse response)
            : base(response.Protocol, response.PhotonPeer, ConnectionState.Connected)
        {
        }

        protected S2SPeerBase(InitRequest initRequest)
            : base(initRequest)
        {
        }

        protected S2SPeerBase(IRpcProtocol protocol, IPhotonPeer unmanagedPeer, ConnectionState connectionState)
            : base(protocol, unmanagedPeer, connectionState)
        {
        }

        public SendResult SendOperationRequest(OperationRequest operationRequest, SendParameters sendParameters)
        {
            var data = this.Protocol.SerializeOperationRequest(operationRequest, this.SerializeSetup);
            return this.SendData(data, sendParameters);
        }

        /// <summary>
        /// Starts the key exchange with the other server; the result arrives in
        /// OnInitializeEncryptionCompleted, and from then on sends with SendParameters.Encrypted are
        /// encrypted.
        /// </summary>
        public SendResult InitializeEncryption()
        {
            this.keyExchange = new DiffieHellmanKeyExchange();
            var request = new InitEncryptionRequest(this.keyExchange.PublicKey, (byte)EncryptionMethod.Sha256Pkcs7);
            return this.SendInternalOperationRequest(new OperationRequest((byte)InternalOperationCodes.InitEncryption, request));
        }

        /// <summary>
        /// Pings the other server; the answer arrives in OnPingResponse.
        /// </summary>
        public SendResult SendPing()
        {
            return this.SendInternalOperationRequest(new OperationRequest((byte)InternalOperationCodes.Ping, new PingRequest(Environment.TickCount)));
        }

        internal override void OnReceiveMessage(RtsMessageType messageType, byte[] data, int offset, SendParameters sendParameters)
        {
            string errorMsg;
            switch (messageType)
            {
                case RtsMessageType.OperationResponse:
                    if (this.Protocol.TryParseOperationResponse(data, offset, this.SerializeSetup, out var operationResponse, out errorMsg))
                    {
                        this.OnOperationResponse(operationResponse, sendParameters);
                        return;
                    }

                    break;

                case RtsMessageType.Event:
                    if (this.Protocol.TryParseEventData(data, offset, this.SerializeSetup, out var eventData, out errorMsg))
                    {
                        this.OnEvent(eventData, sendParameters);
                        return;
                    }

                    break;

                case RtsMessageType.InternalOperationResponse:
                    if (this.Protocol.TryParseOperationResponse(data, offset, this.SerializeSetup, out var internalResponse, out errorMsg))
                    {
                        this.OnInternalOperationResponse(internalResponse);
                        return;
                    }

                    break;

                default:
                    base.OnReceiveMessage(messageType, data, offset, sendParameters);
                    return;
            }

            log.WarnFormat("Failed to parse {0}: {1}. p:{2}", messageType, errorMsg, this);
        }

        /// <summary>
        /// Called when the key exchange started by InitializeEncryption ended; return code 0 means
        /// that encryption is ready.
        /// </summary>
        protected virtual void OnInitializeEncryptionCompleted(InitializeEncryptionEventArgs e)
        {
        }

        /// <summary>
        /// Called with the answer to SendPing.
        /// </summary>
        protected virtual void OnPingResponse(PingResponseEventArgs e)
        {
        }

        /// <summary>
        /// Called for an event from the other server.
        /// </summary>
        protected virtual void OnEvent(IEventData eventData, SendParameters sendParameters)
        {
        }

        /// <summary>
        /// Called for the response to an operation request that this peer sent.
        /// </summary>
        protected virtual void OnOperationResponse(OperationResponse operationResponse, SendParameters sendParameters)
        {
        }

        private SendResult SendInternalOperationRequest(OperationRequest request)
        {
            var data = this.Protocol.SerializeInternalOperationRequest(request, this.SerializeSetup);
            return this.SendData(data, new SendParameters());
        }

        private void OnInternalOperationResponse(OperationResponse response)
        {
            switch ((InternalOperationCodes)response.OperationCode)
            {
                case InternalOperationCodes.InitEncryption:
                    var returnCode = response.ReturnCode;
                    var debugMessage = response.DebugMessage;
                    var keyExchange = this.keyExchange;
                    this.keyExchange = null;
                    if (returnCode == 0)
                    {
                        var initResponse = new InitEncryptionResponse(this.Protocol, response.Parameters);
                        if (keyExchange != null && initResponse.IsValid && keyExchange.DeriveSharedKey(initResponse.ServerKey))
                        {
                            this.CryptoProvider = keyExchange.GetCryptoProvider();
                        }
                        else
                        {
                            returnCode = ErrorCode.InvalidOperationParameter;
                            debugMessage = "Invalid server key";
                        }
                    }

                    keyExchange?.Dispose();
                    this.OnInitializeEncryptionCompleted(new InitializeEncryptionEventArgs(returnCode, debugMessage));
                    break;

                case InternalOperationCodes.Ping:
                    var ping = new Operations.PingResponse(this.Protocol, new OperationRequest(response.OperationCode, response.Parameters));
                    this.OnPingResponse(new PingResponseEventArgs(new PingResponse(ping.ClientTimeStamp, ping.ServerTimeStamp)));
                    break;
            }
        }
    }
}
