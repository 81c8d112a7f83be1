namespace Photon.SocketServer.Rpc.Protocols
{
    /// <summary>
    /// The parsed header of a message, see <see cref="IRtsMessageHeaderConverter"/>.
    /// </summary>
    public struct RtsMessageHeader
    {
        public byte SizeInBytes { get; set; }

        public RtsMessageType MessageType { get; set; }

        public bool IsEncrypted { get; set; }

        public RtsMagicByte MagicByte { get; set; }
    }
}
