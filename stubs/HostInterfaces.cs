// Stand-in for the interop types of the native host (PhotonHostRuntimeInterfaces): the native
// peer, its enums, the sink through which the application opens outbound connections, and the
// callbacks through which the host drives the application.
namespace PhotonHostRuntimeInterfaces
{
    using System;

    /// <summary>
    /// Numbers match Photon.SocketServer.DeliveryMode; ReliableOrdered is the same as Reliable.
    /// </summary>
    public enum MessageReliablity
    {
        Reliable = 0,
        UnReliable = 1,
        ReliableUnsequenced = 2,
        UnreliableUnsequenced = 3,
        ReliableOrdered = Reliable,
    }

    public enum MessageContentType
    {
        Binary = 0,
        Text = 1,
        Custom = 2,
    }

    /// <summary>
    /// Numbers match Photon.SocketServer.SendResult.
    /// </summary>
    public enum SendResults
    {
        Ok = 0,
        FailedDisconnected = 1,
    }

    public enum DisconnectReason
    {
        ClientDisconnect = 0,
        ServerDisconnect = 1,
        ConnectionLost = 2,
    }

    public enum ListenerType
    {
        Tcp = 0,
        Udp = 1,
        WebSocket = 2,
        WebRTC = 3,
        Rest = 4,
    }

    public enum PeerType
    {
        Tcp = 0,
        Udp = 1,
        WebSocket = 2,
        WebRTC = 3,
        Rest = 4,
    }

    public enum WebSocketVersion
    {
        Rfc6455 = 13,
    }

    public interface IPhotonPeer
    {
        int GetConnectionID();

        SendResults Send(byte[] data, MessageReliablity reliability, byte channelId, MessageContentType messageContentType);

        void Flush();

        void DisconnectClient();

        void AbortClient();

        ushort GetLocalPort();

        string GetLocalIP();

        ushort GetRemotePort();

        string GetRemoteIP();

        void SetUserData(object pObj);

        object GetUserData();

        ListenerType GetListenerType();

        PeerType GetPeerType();

        void SetDebugString(string debugString);

        void GetStats(out int rtt, out int rttVariance, out int numFailures);

        IntPtr _InternalGetPeerInfo(int why);

        SendResults _InternalBroadcastSend(byte[] data, MessageReliablity reliability, byte channelId, MessageContentType messageContentType);

        int GetLastTouched();

        void SetEncryption(byte[] encryptionSecret, byte[] hmacSecret, uint[] initialSeqNums);

        void Trace(uint enable, object tag);

        void GetTraceStatus(out uint traceOptions, out uint enabledOptions, out string tag);
    }

    /// <summary>
    /// Opens outbound connections; the result arrives through the application's outbound callbacks.
    /// </summary>
    public interface IPhotonApplicationSink
    {
        IPhotonPeer Connect(string ipAddress, ushort port, object userData);

        IPhotonPeer ConnectENet(string ipAddress, ushort port, byte channelCount, object userData, short? mtu);

        IPhotonPeer ConnectWebSocket(string ipAddress, ushort port, WebSocketVersion version, string url, string subProtocols, object userData);

        IPhotonPeer ConnectHixie76WebSocket(string ipAddress, ushort port, string url, string origin, object userData);

        bool ConnectWebRTC(string ipAddress, ushort port, string url, int sendBufferSize, int receiveBufferSize, object userData, object options);
    }

    /// <summary>
    /// The calls of the host into the application.
    /// </summary>
    public interface IPhotonApplication
    {
        void OnStart(IPhotonApplicationSink sink, string applicationName);

        void OnStop();

        void OnInit(IPhotonPeer peer, byte[] data, byte channelCount);

        void OnReceive(IPhotonPeer peer, object userData, byte[] data, MessageReliablity reliability, byte channelId, MessageContentType messageContentType, int rtt, int rttVariance, int numFailures);

        void OnDisconnect(IPhotonPeer peer, object userData, DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures);

        void OnSendBufferEmpty(IPhotonPeer peer, object userData);

        void OnOutboundConnectionEstablished(IPhotonPeer peer, byte[] data, object userData);

        void OnOutboundConnectionFailed(IPhotonPeer peer, object userData, int errorCode, string errorMessage);
    }
}
