namespace Photon.SocketServer.Security
{
    using System.Collections.Generic;

    using Photon.SocketServer.Rpc;

    /// <summary>
    /// Encryption mode and secrets for the encrypted init data, keyed by <see cref="EncryptionDataParameters"/>.
    /// </summary>
    public class EncryptionData : DataContract
    {
        public EncryptionData()
        {
        }

        public EncryptionData(IRpcProtocol protocol, Dictionary<byte, object> dataMembers)
            : base(protocol, dataMembers)
        {
        }

        /// <summary>
        /// One of <see cref="EncryptionModes"/>.
        /// </summary>
        [DataMember(Code = EncryptionDataParameters.EncryptionMode, IsOptional = false)]
        public byte EncryptionMode { get; set; }

        [DataMember(Code = EncryptionDataParameters.EncryptionSecret, IsOptional = false)]
        public byte[] EncryptionSecret { get; set; }

        /// <summary>
        /// The HMAC secret of the datagram modes.
        /// </summary>
        [DataMember(Code = EncryptionDataParameters.AuthSecret, IsOptional = true)]
        public byte[] AuthSecret { get; set; }
    }
}
