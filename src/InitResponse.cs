namespace Photon.SocketServer
{
    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// The side of an established connection that a server-to-server peer is made from: its
    /// protocol and its native peer.
    /// </summary>
    public class InitResponse
    {
        public InitResponse(IRpcProtocol protocol, IPhotonPeer photonPeer)
        {
            this.Protocol = protocol;
            this.PhotonPeer = photonPeer;
        }

        public IRpcProtocol Protocol { get; private set; }

        public IPhotonPeer PhotonPeer { get; private set; }
    }
}
