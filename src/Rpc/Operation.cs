using Photon.SocketServer.Rpc.Protocols;

#nullable disable

namespace Photon.SocketServer.Rpc
{
    using System.Diagnostics;

    /// <summary>
    /// Rpc Data Contract base type representing an operation request, that can be passed between client and server.
    /// </summary>
    /// <remarks>
    /// Instances of this type can be directly deserialized from an incoming <see cref="OperationRequest"/> and 
    /// serialized back to an outgoing <see cref="OperationResponse"/> using the Rpc serialization protocol.
    /// </remarks>    
    /// <seealso cref="DataContract"/>
    /// <seealso cref="DataContractAttribute"/>
    /// <seealso cref="DataMemberAttribute"/>    
    public class Operation : DataContract
    {
        /// <summary>
        /// Stays null until OnStart runs, so OnComplete called without a prior OnStart does
        /// nothing.
        /// </summary>
        private long? startTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="Operation"/> class.
        /// </summary>
        /// <param name="protocol">The serialization protocol used to materialize the instance's data into the operation parameters.</param>
        /// <param name="request">The operation request with parameters to fill into the new instance's data.</param>
        public Operation(IRpcProtocol protocol, OperationRequest request)
            : base(protocol, request.Parameters)
        {
            // The parameterless constructor leaves OperationRequest null, so Code is only usable
            // on instances built from a request.
            this.OperationRequest = request;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Operation"/> class.
        /// </summary>
        public Operation()
        {
        }

        /// <summary>
        /// Gets the operation request that was used to serialize this instance.
        /// </summary>
        /// <value>The operation request that was used to serialize this instance.</value>
        public OperationRequest OperationRequest { get; private set; }

        /// <summary>
        /// Gets the operation code as serialized in the source operation request.
        /// </summary>
        /// <value>The code of the operation.</value>
        public byte Code
        {
            get { return this.OperationRequest.OperationCode; }
        }

        /// <summary>
        /// Gets the request-supplied meta data.
        /// </summary>
        /// <value>The request-supplied meta data, if given.</value>
        public RequestMetaData RequestMetaData
        {
            // Yields null both when no request was given and when the request carries no meta
            // data.
            get { return this.OperationRequest?.RequestMetaData; }
        }

        /// <summary>
        /// Completes monitoring of the operation.
        /// </summary>
        /// <remarks>MUST be called after the operation is finished, or not at all. 
        /// NEVER OnComplete without prior OnStart.</remarks>
        public void OnComplete()
        {
            // Only gates on OnStart having run; startTime is never cleared, so each later
            // OnComplete call fires OnCompleted again.
            if (this.startTime.HasValue)
            {
                this.OnCompleted();
            }
        }

        /// <summary>
        /// Starts monitoring of a client operation.
        /// </summary>
        /// <remarks>MUST be called when receiving operations, or not at all</remarks>
        public void OnStart()
        {
            // Set before OnStarted, so the operation already counts as started while the hook
            // runs.
            this.startTime = GetTimestamp();
            this.OnStarted();
        }

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        public static long GetTimestamp()
        {
            // Stopwatch ticks, not DateTime ticks: a difference of two timestamps divided by
            // Stopwatch.Frequency gives seconds, e.g. 5,000,000 ticks at 10,000,000 per second is
            // 0.5 s.
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Called after the client operation is monitored as complete.
        /// </summary>
        protected virtual void OnCompleted()
        {
        }

        /// <summary>
        /// Called after the client operation is monitored as start.
        /// </summary>
        protected virtual void OnStarted()
        {
        }
    }
}
