namespace Photon.SocketServer
{
    using System;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Security;

    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// A serialization protocol: writes and parses whole messages (header and body). The message
    /// layouts are described at <see cref="Protocol"/>.
    /// </summary>
    public interface IRpcProtocol
    {
        ProtocolType ProtocolType { get; }

        byte HeaderSize { get; }

        MessageContentType MessageContentType { get; }

        bool TryParseMessageHeader(byte[] data, out RtsMessageHeader header);

        /// <summary>
        /// Parses one value.
        /// </summary>
        bool TryParse(byte[] data, int offset, int length, out object result, out string errorMsg, SerializeSetup setup);

        /// <summary>
        /// Parses the body of an operation request that starts at offset. On failure errorCode
        /// holds the reader's code, and operationRequest its operation code when that was read.
        /// </summary>
        bool TryParseOperationRequest(byte[] data, int offset, SerializeSetup setup, out OperationRequest operationRequest, out short errorCode, out string errorMsg);

        bool TryParseOperationResponse(byte[] data, int offset, SerializeSetup setup, out OperationResponse operationResponse, out string errorMsg);

        bool TryParseEventData(byte[] data, int offset, SerializeSetup setup, out EventData eventData, out string errorMsg);

        bool TryParseDisconnectMessage(byte[] data, int offset, SerializeSetup setup, out DisconnectMessage disconnectMessage, out string errorMsg);

        byte[] SerializeOperationRequest(OperationRequest operationRequest, SerializeSetup setup);

        byte[] SerializeInternalOperationRequest(OperationRequest operationRequest, SerializeSetup setup);

        byte[] SerializeOperationResponse(OperationResponse operationResponse, SerializeSetup setup);

        byte[] SerializeInternalOperationResponse(OperationResponse operationResponse, SerializeSetup setup);

        byte[] SerializeEventData(IEventData eventData, SerializeSetup setup);

        byte[] SerializeDisconnectMessage(DisconnectMessage message, SerializeSetup setup);

        /// <summary>
        /// A message carrying one value.
        /// </summary>
        byte[] SerializeMessage(object message, SerializeSetup setup);

        /// <summary>
        /// An InitV2 request without init data.
        /// </summary>
        byte[] SerializeInitRequest(string applicationId, Version clientVersion);

        byte[] SerializeInitRequestV2(string applicationId, string remoteEndPoint, Version clientVersion, byte sdkId, object customInitObject);

        byte[] SerializeInitRequestV3(string applicationId, Version clientVersion, byte sdkId, byte platformId, bool debug, object message = null, byte[] token = null, EncryptionData encryption = null, SerializeSetup setup = default(SerializeSetup));

        /// <summary>
        /// The answer to an InitV2 request.
        /// </summary>
        byte[] SerializeInitResponse(object responseObject, SerializeSetup setup);

        byte[] SerializeInitV3Response(InitV3Response response, SerializeSetup setup);
    }
}
