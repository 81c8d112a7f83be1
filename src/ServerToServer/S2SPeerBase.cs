namespace Photon.SocketServer.ServerToServer
{
    using System;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// Base of the server-to-server peers.
    /// </summary>
    public abstract class S2SPeerBase : PeerBase
    {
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
    }
}
