/*
 * Bridges one native connection to the application's peer and runs that connection's callbacks in
 * order on a fiber. Create attaches the object as the native peer's user data and starts its
 * fiber, whose first queued task, CreatePeerBase, handles the init request and either builds the
 * PeerBase or hands the connection to RejectedPeer. Incoming data is checked on the calling thread
 * against size, message-rate and data-rate limits for peers that are not server-to-server, then
 * queued on the fiber for the peer. A limit breach can clear the native peer reference, which
 * blocks all later data.
 */
namespace Photon.SocketServer.Peers
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using PhotonHostRuntimeInterfaces;

    using ExitGames.Concurrency.Fibers;

    using ExitGames.Logging;

    using Photon.SocketServer.Configuration;
    using Photon.SocketServer.Diagnostics;
    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.ServerToServer;


    internal class ManagedPeer : IManagedPeer
    {
        private static readonly ILogger operationDataLogger = LogManager.GetLogger("OperationData");

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process-wide default limits, used only while no peer exists yet; once Peer is set, its
        /// inbound controller's values apply.
        /// </summary>
        private static readonly int MessageRateLimit = PhotonSettings.Default.Limits.MessageRate;
        private static readonly int MessageDataRateLimit = PhotonSettings.Default.Limits.MessageDataRate;
        private static readonly int MaxMessageSizeLimit = PhotonSettings.Default.Limits.MaxMessageSize;

        /// <summary>
        /// These guards are static, so one guard per limit kind is shared by every peer in the
        /// process, and each one gates the warning written for its limit.
        /// </summary>
        private static readonly LogCountGuard msgRateLogGuard  = new LogCountGuard(new TimeSpan(0,0,10), 1);
        private static readonly LogCountGuard dataRateLogGuard = new LogCountGuard(new TimeSpan(0,0,10), 1);
        private static readonly LogCountGuard msgSizeLogGuard  = new LogCountGuard(new TimeSpan(0,0,10), 1);

        /// <summary>
        /// Window length in milliseconds for both rate counters; their readings are shifted right
        /// by 3, dividing by 8 to match this 8000 ms window.
        /// </summary>
        private const int MeasurementInterval = 8000;

        private const int StepsCount = 4;

        private readonly TimeIntervalCounterLF msgRate = new TimeIntervalCounterLF(MeasurementInterval, StepsCount, Environment.TickCount);

        private readonly TimeIntervalCounterLF dataRate = new TimeIntervalCounterLF(MeasurementInterval, StepsCount, Environment.TickCount);

        private int onDisconnectCount;


        /// <summary>
        /// Set to null when DisconnectPeer acts, which turns Blocked on and makes
        /// Application_OnReceive drop all further data.
        /// </summary>
        private IPhotonPeer nativePeer;

        /// <summary>
        /// Wraps an existing PeerBase and shares its request fiber; with no peer, a new PoolFiber
        /// is created and started here so queued callbacks still run.
        /// </summary>
        internal ManagedPeer(IPhotonPeer nativePeer, PeerBase peer)
        {
            this.nativePeer = nativePeer;
            this.Peer = peer;
            if (peer != null)
            {
                this.Fiber = peer.RequestFiber;
            }
            else
            {
                this.Fiber = new PoolFiber();
                this.Fiber.Start();
            }
        }

        /// <summary>
        /// The fiber is not started here, so the queued CreatePeerBase waits until Create has
        /// attached this object as user data and called Start, making peer creation the first task
        /// on the fiber.
        /// </summary>
        private ManagedPeer(InitRequest request, ApplicationBase application)
        {
            this.nativePeer = request.PhotonPeer;
            this.Fiber = application.CreateFiberInternal(request);
            request.RequestFiber = this.Fiber;
            this.Fiber.Enqueue(() => this.CreatePeerBase(request, application));
            ManagedCorePerformanceCounters.ManagedPeers.Increment();
        }

        internal static void Create(InitRequest initRequest, ApplicationBase application)
        {
            // WebSocket connections carry their init request in the first data message, so they
            // get a peer type that waits for it instead of building the peer at once.
            if (initRequest.WebSocketExpectInitRequest)
            {
                var peer = new WebSocketManagedPeer(initRequest, application);
                initRequest.PhotonPeer.SetUserData(peer);
                peer.Fiber.Start();
            }
            else
            {
                var peer = new ManagedPeer(initRequest, application);
                initRequest.PhotonPeer.SetUserData(peer);
                peer.Fiber.Start();
            }
        }

        public PeerBase Peer { get; private set; }

        public IFiber Fiber { get; }

        public bool IsS2SPeer { get; private set; }

        private bool Blocked
        {
            get
            {
                return this.nativePeer == null;
            }
        }

        /// <summary>
        /// Interlocked.Increment lets only the first call decrement the counter and queue cleanup;
        /// any repeat logs a stack trace and returns false. Clearing Peer on the fiber makes later
        /// queued receive and send-buffer tasks skip it.
        /// </summary>
        bool IManagedPeer.Application_OnDisconnect(DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
        {
            if (Interlocked.Increment(ref this.onDisconnectCount) != 1)
            {
                log.Warn("Duplicate OnDisconnect call: " + new StackTrace(true));
                return false;
            }

            ManagedCorePerformanceCounters.ManagedPeers.Decrement();

            this.Fiber.Enqueue(() =>
            {
                if (this.Peer != null)
                {
                    this.Peer.OnApplicationDisconnect(reasonCode, reasonDetail, rtt, rttVariance, numFailures);
                    this.Peer = null;
                }
            });

            return true;
        }

        void IManagedPeer.Application_OnReceive(byte[] data, SendParameters sendParameters, int rtt, int rttVariance, int numFailures)
        {
            // Limits are checked here on the calling thread, before queuing, so oversize or
            // excessive traffic is refused without reaching the fiber.
            if (!this.DoesAcceptData())
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug($"Peer is not connected or blocked. Data discarded. blocked:{this.Blocked}. p:{this.Peer}");
                }
                return;
            }

            // Server-to-server peers skip all size and rate checks. For others, each breach logs
            // and calls DisconnectPeer; if that only logs (OnlyLogLimitsViolations), execution
            // falls through to the next check and the data is still delivered.
            if (!this.IsS2SPeer)
            {
                var currentMsgSizeLimit = this.GetMaxMessageSizeLimit();
                if (currentMsgSizeLimit < data.Length)
                {
                    if (msgSizeLogGuard.IncrementAndCheck())
                    {
                        var info = msgSizeLogGuard.AddSkippedMessagesInfo($"Limit exceeded: message size. limit_{currentMsgSizeLimit}. msgSize_{data.Length} p_{this.Peer}, PeerHist_{this.Peer?.GetHistograms()}");
                        log.Warn(info);
                    }
                    if (this.DisconnectPeer(ErrorCode.OperationDenied))
                    {
                        return;
                    }
                }

                var msgRateLimit  = this.GetMessageRateLimit();
                var dataRateLimit = this.GetMessageDataRateLimit();

                // Example: if the data-rate counter reports 80000 bytes, the shift gives 10000,
                // which is then compared with the data-rate limit.
                var newDataRate = this.dataRate.Increment(data.Length) >> 3;
                var newMsgRate  = this.msgRate.Increment(1) >> 3;

                if (newMsgRate > msgRateLimit)
                {
                    if (msgRateLogGuard.IncrementAndCheck())
                    {
                        var info = msgRateLogGuard.AddSkippedMessagesInfo($"Limit exceeded: message rate. limit_{msgRateLimit}. MsgRate_{newMsgRate}, DataRate_{newDataRate} p_{this.Peer}, PeerHist_{this.Peer?.GetHistograms()}");
                        log.Warn(info);
                    }
                    if (this.DisconnectPeer(ErrorCode.QuotaReached))
                    {
                        return;
                    }
                }

                if (newDataRate > dataRateLimit)
                {
                    if (dataRateLogGuard.IncrementAndCheck())
                    {
                        var info = dataRateLogGuard.AddSkippedMessagesInfo($"Limit exceeded: message data rate. limit_{dataRateLimit}. DataRate_{newDataRate}. MsgRate_{newMsgRate} p_{this.Peer}, PeerHist_{this.Peer?.GetHistograms()}");
                        log.Warn(info);
                    }
                    if (this.DisconnectPeer(ErrorCode.QuotaExceeded))
                    {
                        return;
                    }
                }
            }

            // The payload reaches OnReceiveInternal only on the fiber, with at most its first 1024
            // bytes dumped at debug level, and is dropped if Peer is null because creation failed
            // or rejected the connection, or a disconnect cleared it.
            this.Fiber.Enqueue(() =>
                {
                    if (this.Peer != null)
                    {
                        if (operationDataLogger.IsDebugEnabled)
                        {
                            operationDataLogger.DebugFormat("MPeer.OnReceive - ConnID={0}, data=({1} bytes) {2}", this.Peer.UnmanagedPeer.GetConnectionID(), data.Length, BitConverter.ToString(data, 0, Math.Min(1024, data.Length)));
                        }
                        this.Peer.OnReceiveInternal(data, sendParameters, rtt, rttVariance, numFailures);
                    }
                });
        }

        void IManagedPeer.Application_OnSendBufferEmpty()
        {
            this.Fiber.Enqueue(() => this.Peer?.OnSendBufferEmptyInternal());
        }

        /// <summary>
        /// Runs as the first fiber task. A failed init-request check, a null peer from the
        /// application, a rejected request and any exception all send the connection to
        /// RejectedPeer; the peer counter rises only after Initialize returns.
        /// </summary>
        private void CreatePeerBase(InitRequest initRequest, ApplicationBase application)
        {
            try
            {
                if (!initRequest.HandleInitRequest(application))
                {
                    initRequest.InitResponse.ErrorCode = ErrorCode.InvalidOperationParameter;
                    RejectedPeer.Instance.AttachPeer(initRequest);
                    return;
                }

                this.Peer = application.CreatePeerInternal(initRequest);
                if (this.Peer == null || initRequest.IsRejected)
                {
                    RejectedPeer.Instance.AttachPeer(initRequest);
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("Application.CreatePeer returned null");
                    }

                    return;
                }

                // IsS2SPeer is set before Initialize, so later receives on a server-to-server
                // connection skip the limit checks.
                this.IsS2SPeer = this.Peer is S2SPeerBase;
                this.Peer.Initialize(initRequest);
                application.IncrementPeerCounter();
            }
            catch (Exception e)
            {
                initRequest.InitResponse.ErrorCode = ErrorCode.Exception;
                initRequest.InitResponse.DebugString = e.Message;
                RejectedPeer.Instance.AttachPeer(initRequest);

                if (log.IsErrorEnabled)
                {
                    log.Error("Exception during peer creation. " + initRequest.GetInfoAsString(), e);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool DoesAcceptData()
        {
            // nativePeer is cleared only by DisconnectPeer, so Blocked means a limit breach
            // already cut this connection.
            if (this.Blocked)
            {
                return false;
            }

            if (this.Peer == null)
            {
                return true;
            }

            return this.Peer.ConnectionState == ConnectionState.Initializing || this.Peer.ConnectionState == ConnectionState.Connected
                || this.Peer.ConnectionState == ConnectionState.Connecting;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetMessageRateLimit()
        {
            // The peer's inbound controller overrides the process-wide default whenever a peer
            // exists.
            return this.Peer?.PrivateInboundController.MessageRateLimit ?? MessageRateLimit;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetMessageDataRateLimit()
        {
            return this.Peer?.PrivateInboundController.MessageDataRateLimit ?? MessageDataRateLimit;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetMaxMessageSizeLimit()
        {
            return this.Peer?.PrivateInboundController.MaxMessageSizeLimit ?? MaxMessageSizeLimit;
        }

        /// <summary>
        /// Returns true when the connection was cut and nativePeer cleared, telling the caller to
        /// stop. With a peer, Disconnect is called with the error code unless the controller only
        /// logs violations, in which case false is returned; without a peer, the native connection
        /// is aborted directly.
        /// </summary>
        private bool DisconnectPeer(int disconnectError)
        {
            if (this.Peer != null)
            {
                if (!this.Peer.PrivateInboundController.OnlyLogLimitsViolations)
                {
                    this.Peer.Disconnect(disconnectError);
                    this.nativePeer = null;
                    return true;
                }
            }
            else
            {
                this.nativePeer.AbortClient();
                this.nativePeer = null;
                return true;
            }

            return false;
        }
    }
}
