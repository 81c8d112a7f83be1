namespace Photon.SocketServer.Operations
{
    using Photon.SocketServer.Rpc;

    /// <summary>
    /// Exchange of public keys for encryption.
    /// This message is sent as first operation before establishing the encrypted channel.
    /// </summary>
    internal class InitEncryptionRequest : Operation
    {
        public InitEncryptionRequest(IRpcProtocol protocol, OperationRequest operationRequest)
            : base(protocol, operationRequest)
        {
            if (!this.IsValid)
            {
                return;
            }
            // An empty client key makes the request invalid; the error message is set even when
            // the key is valid, and is used only when isValid is false.
            this.isValid = this.ClientKey.Length != 0;
            this.errorMessage = "Wrong encryption key len";
        }

        /// <summary>
        /// Builds a request to send, so there is no validation here.
        /// </summary>
        public InitEncryptionRequest(byte[] clientKey, byte mode)
        {
            this.ClientKey = clientKey;
            this.Mode = mode;
        }

        /// <summary>
        /// The current value of the "Current Clien Key" property on the client.
        /// It is usual Diffie-Hellman exchange public key.
        /// </summary>
        [DataMember(Code = 1, IsOptional = false)]
        public byte[] ClientKey { get; set; }

        /// <summary>
        /// Optional, so it stays 0 when the client leaves it out.
        /// </summary>
        [DataMember(Code = 2, IsOptional = true)]
        public byte Mode { get; set; }
    }
}
