namespace Photon.SocketServer
{
    using System.Collections.Generic;

    using Photon.SocketServer.Rpc;

    /// <summary>
    /// An event that can be sent to peers.
    /// </summary>
    public interface IEventData
    {
        byte Code { get; }

        Dictionary<byte, object> Parameters { get; }

        byte[] Serialize(IRpcProtocol protocol, SerializeSetup setup);
    }
}
