namespace Photon.SocketServer.Operations
{
    using Photon.SocketServer.Rpc;

    /// <summary>
    /// Ping response that is returned by the server for calculating rountrip time.
    /// </summary>
    internal class PingResponse : Operation
    {
        public PingResponse(IRpcProtocol protocol, OperationRequest operationRequest)
            : base(protocol, operationRequest)
        { }

        /// <summary>
        /// Both fields are required by their DataMember attributes, so the client can work out the
        /// round trip and the server time offset from them.
        /// </summary>
        public PingResponse(int clientTimeStamp, int serverTimeStamp)
        {
            this.ClientTimeStamp = clientTimeStamp;
            this.ServerTimeStamp = serverTimeStamp;
        }

        /// <summary>Timestamp passed by the client in the PingRequest.</summary>
        [DataMember(Code = 1, IsOptional = false)]
        public int ClientTimeStamp { get; set; }

        /// <summary>Timestamp by the server to let the client recalculate server time offset.</summary>
        [DataMember(Code = 2, IsOptional = false)]
        public int ServerTimeStamp { get; set; }
    }
}
