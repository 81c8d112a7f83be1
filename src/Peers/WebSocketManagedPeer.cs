/*
 * Builds the application peer for a WebSocket connection whose init request arrives inside the
 * first data message rather than with the connection. The constructor keeps the preliminary init
 * request and schedules a 3000 ms check that disconnects the client if no message has come by
 * then. On the fiber, the first message cancels that check and goes to CreatePeerBase, which
 * validates a 7-byte header, parses the rest into a new init request bound to the same connection
 * and fiber, and either creates the peer or hands the connection to RejectedPeer. Later messages
 * go straight to the peer, with no size or rate limits applied here.
 */
namespace Photon.SocketServer.Peers
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;

    using PhotonHostRuntimeInterfaces;

    using ExitGames.Concurrency.Fibers;

    using ExitGames.Logging;

    using Photon.SocketServer.Diagnostics;

    internal class WebSocketManagedPeer : IManagedPeer
    {
        private static readonly ILogger operationDataLogger = LogManager.GetLogger("OperationData");

        private readonly ApplicationBase application;

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        private int onDisconnectCount;

        private InitRequest initialInitRequest;

        /// <summary>
        /// Non-null until the first message arrives; the scheduled task uses this to tell whether
        /// the client sent anything in time.
        /// </summary>
        private IDisposable initRequestTimeoutCheck;

        /// <summary>
        /// Length of the header ahead of the init bytes: one fixed leading byte, four length bytes
        /// and two protocol bytes.
        /// </summary>
        private const int InitBytesOffset = 7;

        internal WebSocketManagedPeer(InitRequest request, ApplicationBase application)
        {
            this.application = application;
            this.Fiber = this.application.CreateFiberInternal(request);
            request.RequestFiber = this.Fiber;
            this.initialInitRequest = request;
            this.initRequestTimeoutCheck = this.Fiber.Schedule(
                () =>
                {
                    // Application_OnReceive disposes and clears the handle on the fiber, so
                    // reaching here with it still set means no message arrived within 3000 ms.
                    if (this.initRequestTimeoutCheck != null)
                    {
                        request.PhotonPeer.DisconnectClient();
                    }
                }, 3000);

            ManagedCorePerformanceCounters.WSManagedPeers.Increment();
        }

        public PeerBase Peer { get; private set; }

        public IFiber Fiber { get; }

        /// <summary>
        /// As in ManagedPeer, only the first disconnect call decrements the WebSocket counter and
        /// queues cleanup; Peer is cleared on the fiber so later queued tasks skip it.
        /// </summary>
        bool IManagedPeer.Application_OnDisconnect(DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
        {
            if (Interlocked.Increment(ref this.onDisconnectCount) != 1)
            {
                log.Warn("Duplicate OnDisconnect call: " + new StackTrace(true));
                return false;
            }
            ManagedCorePerformanceCounters.WSManagedPeers.Decrement();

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
            this.Fiber.Enqueue(() =>
            {
                if (operationDataLogger.IsDebugEnabled)
                {
                    var photonPeer = this.Peer != null ? this.Peer.UnmanagedPeer : this.initialInitRequest?.PhotonPeer;
                    var connectionId = photonPeer?.GetConnectionID() ?? -1;

                    operationDataLogger.DebugFormat("WebSocketMPeer.OnReceive - ConnID={0}, data=({1} bytes) {2}", connectionId, data.Length, BitConverter.ToString(data, 0, Math.Min(1024, data.Length)));
                }

                // Only the first message builds the peer; initialInitRequest is cleared afterwards
                // even on failure, so later messages go to Peer or, if creation failed, are
                // dropped.
                if (this.Peer == null && this.initialInitRequest != null)
                {
                    if (this.initRequestTimeoutCheck != null)
                    {
                        this.initRequestTimeoutCheck.Dispose();
                        this.initRequestTimeoutCheck = null;
                    }

                    this.CreatePeerBase(data);
                    this.initialInitRequest = null;
                    return;
                }

                this.Peer?.OnReceiveInternal(data, sendParameters, rtt, rttVariance, numFailures);
            });
        }

        void IManagedPeer.Application_OnSendBufferEmpty()
        {
            this.Fiber.Enqueue(() => this.Peer?.OnSendBufferEmptyInternal());
        }

        /// <summary>
        /// Every failure path ends in RejectedPeer except an exception thrown before parsing;
        /// success initializes the peer and raises the application's peer counter.
        /// </summary>
        private void CreatePeerBase(byte[] data)
        {
            InitRequest initRequest = null;
            try
            {
                byte[] initBytes;
                string errorMsg;
                if (!ValidateDataAndExtractInitBytes(data, out initBytes, out errorMsg))
                {
                    if (log.IsWarnEnabled)
                    {
                        log.WarnFormat("Init request data validation failed. ErrorMsg='{0}', data={1}", errorMsg, BitConverter.ToString(data, 0, Math.Min(1024, data.Length)));
                    }
                    // Header failures reject the preliminary request, which still holds this
                    // connection, because no parsed request exists yet.
                    this.initialInitRequest.RejectWithDelayedResponse(ErrorCode.InvalidOperationParameter, errorMsg, 0);
                    RejectedPeer.Instance.AttachPeer(this.initialInitRequest);
                    return;
                }

                if (!Protocol.TryParseInitRequest(initBytes, out initRequest))
                {
                    if (log.IsDebugEnabled)
                    {
                        if (initBytes.Length == 0)
                        {
                            log.Debug("OnInit - Data must contain at least one byte.");
                        }
                        else
                        {
                            log.DebugFormat("OnInit - Failed to parse init request with protocol {0}", initBytes[0]);
                        }
                    }
                    this.initialInitRequest.RejectWithDelayedResponse(ErrorCode.InvalidOperationParameter, "Failed to parse init request data", 0);
                    RejectedPeer.Instance.AttachPeer(this.initialInitRequest);
                    return;
                }

                // Copying the native peer, fiber and user data from the preliminary request binds
                // the parsed request to this connection and fiber before the application handles
                // it.
                initRequest.PhotonPeer = this.initialInitRequest.PhotonPeer;
                initRequest.RequestFiber = this.initialInitRequest.RequestFiber;
                initRequest.UserData = this.initialInitRequest.UserData;

                if (!initRequest.HandleInitRequest(this.application))
                {
                    RejectedPeer.Instance.AttachPeer(initRequest);
                    return;
                }

                this.Peer = this.application.CreatePeerInternal(initRequest);
                if (this.Peer == null)
                {
                    RejectedPeer.Instance.AttachPeer(initRequest);
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("Application.CreatePeer returned null");
                    }

                    return;
                }
                this.Peer.Initialize(initRequest);
                this.application.IncrementPeerCounter();
            }
            catch (Exception e)
            {
                // initRequest is non-null only once parsing succeeded; an exception before that is
                // logged without attaching RejectedPeer.
                if (initRequest != null)
                {
                    initRequest.InitResponse.ErrorCode = ErrorCode.Exception;
                    initRequest.InitResponse.DebugString = e.Message;
                    RejectedPeer.Instance.AttachPeer(initRequest);
                }

                log.Error("Exception during peer creation", e);
            }
        }

        /// <summary>
        /// Example: a valid 20-byte message yields a 13-byte array copied from index 7, starting
        /// with the byte that ValidateHeader checks against the accepted RtsMagicByte values.
        /// </summary>
        private static bool ValidateDataAndExtractInitBytes(byte[] data, out byte[] initBytes, out string errorMsg)
        {

            if (!ValidateHeader(data, out errorMsg))
            {
                initBytes = null;
                return false;
            }

            errorMsg = string.Empty;

            initBytes = new byte[data.Length - InitBytesOffset];
            Buffer.BlockCopy(data, InitBytesOffset, initBytes, 0, data.Length - InitBytesOffset);
            return true;
        }

        private static unsafe bool ValidateHeader(byte[] data, out string errorMsg)
        {
            // 8 is minimal init data length. 1 byte init code + minimal 7 tcp header ( magic + 4 byte len + 2 byte protocol )
            if (data.Length < 8 + 1)
            {
                errorMsg = "WebSocket Init request data len to small. should be above 8";
                return false;
            }

            // Pinning the array lets the header bytes be read through a pointer; byte 0 must be
            // 251, and bytes 5 and 6 must be 0 and 1.
            fixed (byte* p = &data[0])
            {
                if (*p != 251 || p[5] != 0 || p[6] != 1)
                {
                    errorMsg = "WebSocket Init request has wrong tcp header";
                    return false;
                }

                // Bytes 1 to 4 form a big-endian length that must equal the whole array length;
                // for a 20-byte message they are 00 00 00 14.
                var len = (p[1] << 24) | (p[2] << 16) | (p[3] << 8) | p[4];
                if (len != data.Length)
                {
                    errorMsg = "WebSocket Init request contains wrong packet len";
                    return false;
                }

                // The first byte after the header must be one of four accepted RtsMagicByte
                // values; any other value is rejected, and the error message includes it.
                RtsMagicByte magic = (RtsMagicByte)data[InitBytesOffset];
                switch (magic)
                {
                    case RtsMagicByte.Initv2Get:
                    case RtsMagicByte.Initv2Post:
                    case RtsMagicByte.GpBinaryV2:
                    case RtsMagicByte.InitV3:
                        break;
                    default:
                        errorMsg = $"WebSocket Init request has wrong magic={magic}";
                        return false;
                }
            }
            errorMsg = string.Empty;
            return true;
        }
    }
}
