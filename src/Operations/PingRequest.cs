namespace Photon.SocketServer.Operations
{
    using Photon.SocketServer.Rpc;

    /// <summary>
    /// Ping operation that is sent by the client in defined intervals to measure roundtrip time.
    /// </summary>
    internal class PingRequest : Operation
    {
        public PingRequest(IRpcProtocol protocol, OperationRequest operationRequest)
            : base(protocol, operationRequest)
        { }

        /// <summary>
        /// The server echoes this value back in PingResponse.ClientTimeStamp.
        /// </summary>
        public PingRequest(int clientTimeStamp)
        {
            this.ClientTimeStamp = clientTimeStamp;
        }

        /// <summary>Time stamp replied by the server in the PingResponse.</summary>
        [DataMember(Code = 1, IsOptional = false)]
        public int ClientTimeStamp { get; set; }
    }
}
