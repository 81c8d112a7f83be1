/*
 * Finishes connections refused at creation, using one shared instance with one started fiber.
 * AttachPeer routes the native peer's callbacks here, sends a reliable disconnect message with the
 * init response's error code and debug string, either at once or after the request's response
 * delay, and closes the connection 5000 ms later. Received data and send-buffer events are
 * ignored.
 */
namespace Photon.SocketServer.Peers
{
    using PhotonHostRuntimeInterfaces;

    using ExitGames.Concurrency.Fibers;

    using Photon.SocketServer.Diagnostics;
    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;

    internal class RejectedPeer : IManagedPeer
    {
        private readonly PoolFiber fiber = new PoolFiber();

        private RejectedPeer()
        {
            this.fiber.Start();
        }

        public static readonly RejectedPeer Instance = new RejectedPeer();

        public void AttachPeer(InitRequest initRequest)
        {
            var peer = initRequest.PhotonPeer;
            peer.SetUserData(this);
            peer.SetDebugString(initRequest.InitResponse.DebugString);
            // Without a delay the message is sent on the caller's thread; with one, the send runs
            // on this shared fiber.
            if (initRequest.IsRejectWithDelayedResponse)
            {
                this.fiber.Schedule(() => this.HandlePeer(initRequest, peer), initRequest.ResponseDelay);
            }
            else
            {
                this.HandlePeer(initRequest, peer);
            }
        }

        private void HandlePeer(InitRequest initRequest, IPhotonPeer peer)
        {
            this.SendDisconnectMessage(initRequest, peer);
        }

        private void SendDisconnectMessage(InitRequest initRequest, IPhotonPeer peer)
        {
            var message = initRequest.Protocol.SerializeDisconnectMessage(new DisconnectMessage(initRequest.InitResponse.ErrorCode, initRequest.InitResponse.DebugString, null), default(SerializeSetup));

            peer.Send(message, MessageReliablity.Reliable, 0, MessageContentType.Binary);
            ManagedCorePerformanceCounters.RejectedPeers.Increment();
            this.fiber.Schedule(peer.DisconnectClient, 5000);
        }

        public bool Application_OnDisconnect(DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures)
        {
            // Matches the increment made when the disconnect message was sent.
            ManagedCorePerformanceCounters.RejectedPeers.Decrement();
            return true;
        }

        public void Application_OnReceive(byte[] data, SendParameters sendParameters, int rtt, int rttVariance, int numFailure)
        { }

        public void Application_OnSendBufferEmpty()
        { }
    }
}
