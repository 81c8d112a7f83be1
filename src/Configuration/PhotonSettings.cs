namespace Photon.SocketServer.Configuration
{
    /// <summary>
    /// Settings of the framework. The defaults set no limits and configure no server-to-server
    /// protocol; an application changes them before peers are created.
    /// </summary>
    public class PhotonSettings
    {
        public static PhotonSettings Default { get; } = new PhotonSettings();

        public LimitsSettings Limits { get; } = new LimitsSettings();

        public S2SSettings S2S { get; } = new S2SSettings();

        public class LimitsSettings
        {
            /// <summary>
            /// Messages per second that a client peer may send.
            /// </summary>
            public int MessageRate { get; set; } = int.MaxValue;

            /// <summary>
            /// Bytes per second that a client peer may send.
            /// </summary>
            public int MessageDataRate { get; set; } = int.MaxValue;

            public int MaxMessageSize { get; set; } = int.MaxValue;

            /// <summary>
            /// When set, limit violations are only logged.
            /// </summary>
            public bool OnlyLogViolations { get; set; }
        }

        public class S2SSettings
        {
            /// <summary>
            /// A <see cref="Rpc.Protocols.ProtocolType"/> name; empty selects the default protocol.
            /// </summary>
            public string RpcProtocol { get; set; } = string.Empty;

            public bool UseInitV3 { get; set; }
        }
    }
}
