/*
 * Builds the byte form of each outgoing message and parses message headers, leaving value and body
 * encoding to subclasses through the abstract Write and TryParse members. Most Serialize methods
 * follow one pattern: BeginMessage writes the shared binary header for the message type into a new
 * MemoryStream, a subclass writer appends the body, and ToArray returns the bytes. Init requests
 * differ. The V2 form puts an RtsInitMessage after the header, while the V3 form builds its own
 * byte layout with no shared header and an optional encrypted payload. Both init forms need a
 * protocol constructed with a nonzero initVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Photon.SocketServer.Security;
using PhotonHostRuntimeInterfaces;

namespace Photon.SocketServer.Rpc.Protocols
{
    /// <summary>
    /// The message layer that all protocols share: the header of
    /// <see cref="RtsMessageHeaderConverterBinaryV2"/> and the init messages. A protocol adds how it
    /// writes and reads values and message bodies.
    /// </summary>
    internal abstract class RpcProtocolBase : IRpcProtocol
    {
        /// <summary>
        /// One static converter serves all protocols, so every protocol writes, sizes and parses
        /// headers the same way.
        /// </summary>
        private static readonly IRtsMessageHeaderConverter HeaderConverter = RtsMessageHeaderConverterBinaryV2.Instance;

        /// <summary>
        /// The protocol's number in InitV3 requests, and as major * 10 + minor its version in
        /// InitV2 requests (16 is 1.6); 0 when it has none.
        /// </summary>
        private readonly byte initVersion;

        protected RpcProtocolBase(ProtocolType protocolType, byte initVersion, MessageContentType messageContentType)
        {
            this.ProtocolType = protocolType;
            this.initVersion = initVersion;
            this.MessageContentType = messageContentType;
        }

        public ProtocolType ProtocolType { get; }

        /// <summary>
        /// Returns the raw field, 0 included; only the init serializers go through GetInitVersion
        /// and its check.
        /// </summary>
        public byte InitVersion => this.initVersion;

        public byte HeaderSize => HeaderConverter.HeaderSize;

        public MessageContentType MessageContentType { get; }

        public bool TryParseMessageHeader(byte[] data, out RtsMessageHeader header)
        {
            return HeaderConverter.TryParseHeader(data, out header);
        }

        #region Bodies

        public abstract bool TryParse(byte[] data, int offset, int length, out object result, out string errorMsg, SerializeSetup setup);

        public abstract bool TryParseOperationRequest(byte[] data, int offset, SerializeSetup setup, out OperationRequest operationRequest, out short errorCode, out string errorMsg);

        public abstract bool TryParseOperationResponse(byte[] data, int offset, SerializeSetup setup, out OperationResponse operationResponse, out string errorMsg);

        public abstract bool TryParseEventData(byte[] data, int offset, SerializeSetup setup, out EventData eventData, out string errorMsg);

        public abstract bool TryParseDisconnectMessage(byte[] data, int offset, SerializeSetup setup, out DisconnectMessage disconnectMessage, out string errorMsg);

        protected abstract void Write(Stream stream, object value, SerializeSetup setup);

        protected abstract void WriteOperationRequest(Stream stream, OperationRequest operationRequest, SerializeSetup setup);

        protected abstract void WriteOperationResponse(Stream stream, OperationResponse operationResponse, SerializeSetup setup);

        protected abstract void WriteEventData(Stream stream, IEventData eventData, SerializeSetup setup);

        protected abstract void WriteDisconnectMessage(Stream stream, DisconnectMessage message, SerializeSetup setup);

        #endregion

        #region Messages

        public byte[] SerializeOperationRequest(OperationRequest operationRequest, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.Operation);
            this.WriteOperationRequest(stream, operationRequest, setup);
            return stream.ToArray();
        }

        /// <summary>
        /// The internal variants write the same body as their public counterparts and differ only
        /// in the message type in the header.
        /// </summary>
        public byte[] SerializeInternalOperationRequest(OperationRequest operationRequest, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.InternalOperationRequest);
            this.WriteOperationRequest(stream, operationRequest, setup);
            return stream.ToArray();
        }

        public byte[] SerializeOperationResponse(OperationResponse operationResponse, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.OperationResponse);
            this.WriteOperationResponse(stream, operationResponse, setup);
            return stream.ToArray();
        }

        public byte[] SerializeInternalOperationResponse(OperationResponse operationResponse, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.InternalOperationResponse);
            this.WriteOperationResponse(stream, operationResponse, setup);
            return stream.ToArray();
        }

        public byte[] SerializeEventData(IEventData eventData, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.Event);
            this.WriteEventData(stream, eventData, setup);
            return stream.ToArray();
        }

        public byte[] SerializeDisconnectMessage(DisconnectMessage message, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.DisconnectMessage);
            this.WriteDisconnectMessage(stream, message, setup);
            return stream.ToArray();
        }

        public byte[] SerializeMessage(object message, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.Message);
            this.Write(stream, message, setup);
            return stream.ToArray();
        }

        #endregion

        #region Init

        public byte[] SerializeInitRequest(string applicationId, Version clientVersion)
        {
            // With no remote end point and no custom object, the condition in
            // SerializeInitRequestV2 is false and the message ends after the RtsInitMessage.
            return this.SerializeInitRequestV2(applicationId, null, clientVersion, 0, null);
        }

        public byte[] SerializeInitRequestV2(string applicationId, string remoteEndPoint, Version clientVersion, byte sdkId, object customInitObject)
        {
            var stream = BeginMessage(RtsMessageType.Init);
            var version = this.GetInitVersion();
            // GetInitVersion throws for a protocol without an init number before anything follows
            // the header, so no half-built request is returned.
            new RtsInitMessage((byte)(version / 10), (byte)(version % 10), clientVersion, applicationId, sdkId, false, false).Serialize(stream);
            // The trailing dictionary is written only when it has something to hold;
            // remoteEndPoint lands under the DebugInfo key and the custom object under
            // CustomObject.
            if (customInitObject != null || remoteEndPoint != null)
            {
                // Written with a default SerializeSetup, since this overload takes none.
                this.Write(stream, GetInitDictionary(customInitObject, remoteEndPoint), default(SerializeSetup));
            }

            return stream.ToArray();
        }

        public byte[] SerializeInitRequestV3(string applicationId, Version clientVersion, byte sdkId, byte platformId, bool debug, object message = null, byte[] token = null, EncryptionData encryption = null, SerializeSetup setup = default(SerializeSetup))
        {
            // A debug client sends no flags and a release client the release SDK flag; encryption
            // adds its own flag on top of either.
            var flags = debug ? InitV3Handler.InitV3Flags.NoFlags : InitV3Handler.InitV3Flags.ReleaseSdkFlag;
            if (encryption != null)
            {
                flags |= InitV3Handler.InitV3Flags.EncryptionFlag;
            }

            var stream = new MemoryStream();
            // The V3 request starts with its magic byte instead of the shared header, then the two
            // flag bytes high byte first, the protocol number and the client version.
            stream.WriteByte((byte)RtsMagicByte.InitV3);
            stream.WriteByte((byte)((short)flags >> 8));
            stream.WriteByte((byte)flags);
            stream.WriteByte(this.GetInitVersion());
            stream.WriteByte((byte)clientVersion.Major);
            stream.WriteByte((byte)clientVersion.Minor);
            // System.Version reports -1 for an unset build or revision, so Math.Max sends 0
            // instead; a version of 1.2 goes out as 1, 2, 0, 0.
            stream.WriteByte((byte)Math.Max(0, clientVersion.Build));
            stream.WriteByte((byte)Math.Max(0, clientVersion.Revision));
            stream.WriteByte(sdkId);
            stream.WriteByte(platformId);

            var appName = Encoding.UTF8.GetBytes(applicationId);
            // The name length takes one byte and the token length two bytes high byte first, so
            // names up to 255 UTF-8 bytes and tokens up to 65535 bytes fit their prefixes. A null
            // token is sent as length 0.
            stream.WriteByte((byte)appName.Length);
            stream.Write(appName, 0, appName.Length);

            token = token ?? Array.Empty<byte>();
            stream.WriteByte((byte)(token.Length >> 8));
            stream.WriteByte((byte)token.Length);
            stream.Write(token, 0, token.Length);

            var payload = new MemoryStream();
            // Unlike V2, the dictionary is always written, empty when message is null, and it runs
            // to the end of the request with no length prefix.
            this.Write(payload, GetInitDictionary(message, null), setup);
            // Encryption covers only this payload; the fields before it stay readable.
            var payloadBytes = encryption == null ? payload.ToArray() : EncryptInitData(payload.ToArray(), encryption);
            stream.Write(payloadBytes, 0, payloadBytes.Length);
            return stream.ToArray();
        }

        public byte[] SerializeInitResponse(object responseObject, SerializeSetup setup)
        {
            var stream = BeginMessage(RtsMessageType.InitResponse);
            // RtsInitResponseMessage writes its part right after the header, and the response
            // object, when given, follows it.
            RtsInitResponseMessage.Serialize(stream);
            if (responseObject != null)
            {
                this.Write(stream, responseObject, setup);
            }

            return stream.ToArray();
        }

        public byte[] SerializeInitV3Response(InitV3Response response, SerializeSetup setup)
        {
            // Sent under the same InitResponse message type as SerializeInitResponse, but as an
            // operation response with code 0 that carries the error code and debug string as its
            // return code and debug message.
            var operationResponse = new OperationResponse(0)
            {
                ReturnCode = response.ErrorCode,
                DebugMessage = response.DebugString,
                Parameters = new Dictionary<byte, object>(),
            };

            // The custom object parameter is left out when there is none, so the response may
            // carry an empty parameter table.
            if (response.ResponseObject != null)
            {
                operationResponse.Parameters[InitV3Parameters.CustomObject] = response.ResponseObject;
            }

            var stream = BeginMessage(RtsMessageType.InitResponse);
            this.WriteOperationResponse(stream, operationResponse, setup);
            return stream.ToArray();
        }

        #endregion

        private static MemoryStream BeginMessage(RtsMessageType messageType)
        {
            var stream = new MemoryStream();
            HeaderConverter.WriteHeader(stream, messageType, false);
            return stream;
        }

        private static Dictionary<byte, object> GetInitDictionary(object customObject, string debugInfo)
        {
            // Holds at most two entries, each added only when its argument is non-null.
            var dictionary = new Dictionary<byte, object>();
            if (customObject != null)
            {
                dictionary[InitV3Parameters.CustomObject] = customObject;
            }

            if (debugInfo != null)
            {
                dictionary[InitV3Parameters.DebugInfo] = debugInfo;
            }

            return dictionary;
        }

        /// <summary>
        /// Encrypts the init dictionary as InitRequest.DecryptInitDictionary reads it.
        /// </summary>
        private static byte[] EncryptInitData(byte[] data, EncryptionData encryption)
        {
            // Payload encryption uses the encryption secret alone. The three datagram modes, GCM
            // included, all take the Encryptor path, which also needs AuthSecret and appends a
            // 32-byte HMAC-SHA256 of the cipher text. Any other mode throws.
            switch ((EncryptionModes)encryption.EncryptionMode)
            {
                case EncryptionModes.PayloadEncryption:
                    return new RijndaelCryptoProvider(encryption.EncryptionSecret).Encrypt(data, 0, data.Length);

                case EncryptionModes.DatagramEncryption:
                case EncryptionModes.DatagramEncryptionGCM:
                case EncryptionModes.DatagramEncryptionWithRandomInitialNumbers:
                    var encryptor = new Encryptor();
                    encryptor.Init(encryption.EncryptionSecret, encryption.AuthSecret);
                    return encryptor.EncryptBufferWithIV(data, 0, data.Length);

                default:
                    throw new NotSupportedException($"Encryption mode {(EncryptionModes)encryption.EncryptionMode} is not supported for init data");
            }
        }

        private byte GetInitVersion()
        {
            // A protocol constructed with 0 cannot build either binary init request.
            if (this.initVersion == 0)
            {
                throw new NotSupportedException($"Protocol {this.ProtocolType} has no binary init request");
            }

            return this.initVersion;
        }
    }
}
