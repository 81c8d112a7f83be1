namespace Photon.SocketServer.Operations
{
    using System.Collections.Generic;

    using Photon.SocketServer.Rpc;

    /// <summary>
    /// Response to InitEncryption message. Contains servers public key.
    /// </summary>
    internal class InitEncryptionResponse : DataContract
    {
        public InitEncryptionResponse()
        {
        }

        public InitEncryptionResponse(IRpcProtocol protocol, Dictionary<byte, object> parameter)
            : base(protocol, parameter)
        {
        }

        /// <summary>
        /// The current value of the "Current Server Key" property on the server.
        /// It is usual Diffie-Hellman exchange public key.
        /// </summary>
        [DataMember(Code = 1, IsOptional = true)]
        public byte[] ServerKey { get; set; }
    }
}
