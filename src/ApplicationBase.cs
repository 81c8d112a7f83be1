namespace Photon.SocketServer
{
    using System;
    using System.Collections.Generic;

    using ExitGames.Concurrency.Fibers;
    using ExitGames.Logging;

    using Photon.SocketServer.Diagnostics;
    using Photon.SocketServer.Peers;
    using Photon.SocketServer.REST;
    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.ServerToServer;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// Base of an application that the host loads. The host starts and stops it and reports the
    /// events of its connections; the subclass creates a peer for each accepted connection.
    /// </summary>
    public abstract class ApplicationBase : IPhotonApplication
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the running application.
        /// </summary>
        public static ApplicationBase Instance { get; private set; }

        public string ApplicationName { get; private set; }

        public bool Running { get; private set; }

        /// <summary>
        /// The host's sink, through which outbound connections are opened.
        /// </summary>
        public IPhotonApplicationSink ApplicationSink { get; private set; }

        /// <summary>
        /// The REST routes by path suffix; lock the dictionary to change it.
        /// </summary>
        internal Dictionary<string, IRestRequestHandler> RestApiRoutes { get; } = new Dictionary<string, IRestRequestHandler>();

        #region Methods for the subclass

        /// <summary>
        /// Creates the peer of an accepted connection; null (or a rejected request) refuses it.
        /// </summary>
        protected abstract PeerBase CreatePeer(InitRequest initRequest);

        /// <summary>
        /// Called when the application starts.
        /// </summary>
        protected abstract void Setup();

        /// <summary>
        /// Called when the application stops.
        /// </summary>
        protected abstract void TearDown();

        /// <summary>
        /// Decrypts the token of an InitV3 request. Returns the token object, or null with a reason
        /// to refuse the connection; encryptionData carries the encryption parameters
        /// (EncryptionDataParameters keys) when the init data is encrypted. Without an override
        /// every token is refused.
        /// </summary>
        protected virtual object DecryptAuthToken(InitRequest initRequest, byte[] token, out Dictionary<byte, object> encryptionData, out string errorMsg)
        {
            encryptionData = null;
            errorMsg = "The application does not accept auth tokens";
            return null;
        }

        /// <summary>
        /// Registers the handler of the REST requests whose path ends with the route.
        /// </summary>
        public void AddRestApiRoute(string route, RestRequestHandler handler)
        {
            lock (this.RestApiRoutes)
            {
                this.RestApiRoutes[route] = handler;
            }
        }

        #endregion

        #region Methods for the peers

        internal PeerBase CreatePeerInternal(InitRequest initRequest)
        {
            return this.CreatePeer(initRequest);
        }

        internal IFiber CreateFiberInternal(InitRequest initRequest)
        {
            return new PoolFiber();
        }

        internal void IncrementPeerCounter()
        {
            ManagedCorePerformanceCounters.Peers.Increment();
        }

        internal object DecryptAuthTokenInternal(InitRequest initRequest, byte[] data, int offset, int length, out Dictionary<byte, object> encryptionData, out string errorMsg)
        {
            var token = new byte[length];
            Buffer.BlockCopy(data, offset, token, 0, length);
            return this.DecryptAuthToken(initRequest, token, out encryptionData, out errorMsg);
        }

        /// <summary>
        /// Sends an event to the peers: serialized once for each protocol among them.
        /// </summary>
        internal void BroadCastEvent<TPeer>(IEventData eventData, IEnumerable<TPeer> peers, SendParameters sendParameters) where TPeer : PeerBase
        {
            var groups = new Dictionary<IRpcProtocol, BroadcastEventData>();
            foreach (var peer in peers)
            {
                if (!groups.TryGetValue(peer.Protocol, out var group))
                {
                    group = new BroadcastEventData(eventData.Serialize(peer.Protocol, default(SerializeSetup)), peer.Protocol.MessageContentType);
                    groups.Add(peer.Protocol, group);
                }

                group.Peers.Add(peer);
            }

            var reliability = SendParameters.ToMessageReliability(sendParameters.DeliveryMode);
            foreach (var group in groups.Values)
            {
                foreach (var unmanagedPeer in group.GetUnmanagedPeers())
                {
                    unmanagedPeer._InternalBroadcastSend(group.Data, reliability, sendParameters.ChannelId, group.MessageContentType);
                }
            }
        }

        #endregion

        #region IPhotonApplication

        void IPhotonApplication.OnStart(IPhotonApplicationSink sink, string applicationName)
        {
            Instance = this;
            this.ApplicationName = applicationName;
            this.ApplicationSink = sink;

            // Performance counters exist only on Windows; elsewhere the managers keep their fake counters.
            if (OperatingSystem.IsWindows())
            {
                ManagedCorePerformanceCounters.Initialize();
            }

            if (!ManagedCorePerformanceCounters.isInitialized)
            {
                log.Info("Performance counters are not available here; fake counters are used");
            }

            this.Running = true;
            this.Setup();
            log.InfoFormat("Application {0} started", applicationName);
        }

        void IPhotonApplication.OnStop()
        {
            this.TearDown();
            this.Running = false;
            log.InfoFormat("Application {0} stopped", this.ApplicationName);
        }

        void IPhotonApplication.OnInit(IPhotonPeer peer, byte[] data, byte channelCount)
        {
            if (peer.GetListenerType() == ListenerType.Rest)
            {
                ManagedRestApiPeer.Create(this, peer, data);
                return;
            }

            if (!Protocol.TryParseInitRequest(data, out var initRequest))
            {
                log.WarnFormat("Failed to parse init request. data:{0}", BitConverter.ToString(data, 0, Math.Min(64, data.Length)));
                var rejected = new InitRequest(Protocol.GpBinaryV18, peer);
                rejected.RejectWithDelayedResponse(ErrorCode.InvalidOperationParameter, "Failed to parse init request data", 0);
                RejectedPeer.Instance.AttachPeer(rejected);
                return;
            }

            initRequest.PhotonPeer = peer;
            initRequest.ChannelCount = channelCount;
            ManagedPeer.Create(initRequest, this);
        }

        void IPhotonApplication.OnReceive(IPhotonPeer peer, object userData, byte[] data, MessageReliablity reliability, byte channelId, MessageContentType messageContentType, int rtt, int rttVariance, int numFailures)
        {
            var sendParameters = new SendParameters { ChannelId = channelId, DeliveryMode = SendParameters.ToDeliveryMode(reliability) };
            (userData as IManagedPeer)?.Application_OnReceive(data, sendParameters, rtt, rttVariance, numFailures);
        }

        void IPhotonApplication.OnDisconnect(IPhotonPeer peer, object userData, DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
        {
            (userData as IManagedPeer)?.Application_OnDisconnect(reasonCode, reasonDetail, rtt, rttVariance, numFailures);
        }

        void IPhotonApplication.OnSendBufferEmpty(IPhotonPeer peer, object userData)
        {
            (userData as IManagedPeer)?.Application_OnSendBufferEmpty();
        }

        void IPhotonApplication.OnOutboundConnectionEstablished(IPhotonPeer peer, byte[] data, object userData)
        {
            if (userData is OutboundS2SPeer outboundPeer)
            {
                peer.SetUserData(new ManagedPeer(peer, outboundPeer));
                outboundPeer.OnOutboundConnectionEstablished(peer, data, userData);
            }
        }

        void IPhotonApplication.OnOutboundConnectionFailed(IPhotonPeer peer, object userData, int errorCode, string errorMessage)
        {
            (userData as OutboundS2SPeer)?.OnOutboundConnectionFailed(peer, userData, errorCode, errorMessage);
        }

        #endregion
    }
}
