namespace Photon.SocketServer
{
    using System;

    /// <summary>
    /// Reliability and sequencing of a message. The numbers match
    /// PhotonHostRuntimeInterfaces.MessageReliablity, see <see cref="SendParameters"/>.
    /// </summary>
    public enum DeliveryMode
    {
        Reliable = 0,
        UnReliable = 1,
        ReliableUnsequenced = 2,
        UnReliableUnsequenced = 3,
    }

    /// <summary>
    /// The result of a send. The numbers match PhotonHostRuntimeInterfaces.SendResults; values
    /// past those are managed-only results.
    /// </summary>
    public enum SendResult
    {
        Ok = 0,
        Disconnected = 1,

        /// <summary>
        /// An encrypted send before the peer has an encryption key.
        /// </summary>
        EncryptionNotSupported = 2,
    }

    public enum ConnectionState
    {
        Initializing,
        Connected,
        Connecting,
        Disconnected,
        Disposed,
    }

    /// <summary>
    /// The transport of a peer, derived from the native peer type.
    /// </summary>
    public enum NetworkProtocolType
    {
        Unknown,
        Tcp,
        Udp,
        WebSocket,
        WebRTC,
        Rest,
    }

    /// <summary>
    /// Return and disconnect codes that the framework itself sends. The limit codes -35..-43
    /// belong to <see cref="Rpc.Protocols.InboundController"/>.
    /// </summary>
    public static class ErrorCode
    {
        public const short Exception = -1;

        public const short OperationDenied = -3;

        public const short InvalidOperationParameter = -4;

        public const short QuotaReached = -5;

        public const short QuotaExceeded = -6;
    }

    internal static class Versions
    {
        /// <summary>
        /// The client version that outbound server-to-server peers report.
        /// </summary>
        public static readonly Version TcpOutboundPeerVersion = new Version(4, 0, 0, 0);
    }
}
