namespace Photon.SocketServer
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Web;

    using ExitGames.Logging;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryByte;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;
    using Photon.SocketServer.Rpc.Protocols.Json;

    /// <summary>
    /// The protocols and the parsing of init messages.
    /// </summary>
    /// <remarks>
    /// Message layouts, the same on the server and on the server-to-server client side. Every
    /// message but the InitV3 request starts with the header of
    /// RtsMessageHeaderConverterBinaryV2: 243, then the RtsMessageType (bit 7 set when the rest is
    /// encrypted). The body after the header is written by the protocol:
    /// <list type="bullet">
    /// <item>Operation, InternalOperationRequest: an operation request. OperationResponse,
    /// InternalOperationResponse: an operation response. Event: event data. DisconnectMessage: a
    /// disconnect message. Message: one value.</item>
    /// <item>InitV2 request: header (Init), the 39 bytes of RtsInitMessage, whose protocol version
    /// major.minor names the protocol (1.6, 1.8), then optionally the init dictionary as one value:
    /// InitV3Parameters.CustomObject is the custom init object, InitV3Parameters.DebugInfo the
    /// address the client connected to.</item>
    /// <item>InitV3 request: 245, flags (2 bytes, big-endian), protocol number (16, 18), client
    /// version (4 bytes), sdk id, platform id, app name length and app name (UTF-8), token length
    /// (2 bytes, big-endian) and token, then the init dictionary as one value (encrypted when the
    /// encryption flag is set).</item>
    /// <item>HTTP init (WebSocket connections): a request line 'GET /&lt;application id&gt; HTTP/1.1'
    /// and headers. The protocol is the first ProtocolType name in the Sec-WebSocket-Protocol
    /// header, Json when there is none. The query parameter init=client marks a client that sends
    /// its own init request as its first message (a 7-byte header: 251, the message length in 4
    /// bytes big-endian, 0, 1; then an InitV3 or InitV2 request); without it the server answers at
    /// once with an InitV2 response.</item>
    /// <item>InitV2 response: header (InitResponse), the RtsInitResponseMessage byte 0, then the
    /// response object as one value when there is one.</item>
    /// <item>InitV3 response: header (InitResponse), then an operation response with operation code
    /// 0: return code = InitV3Response.ErrorCode, debug message = DebugString, parameter
    /// InitV3Parameters.CustomObject = ResponseObject.</item>
    /// </list>
    /// </remarks>
    public static class Protocol
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        private static readonly Dictionary<ProtocolType, IRpcProtocol> protocols = new Dictionary<ProtocolType, IRpcProtocol>
        {
            { ProtocolType.GpBinaryV16, GpBinaryByteProtocolV16.Instance },
            { ProtocolType.GpBinaryV18, GpBinaryByteProtocolV18.Instance },
            { ProtocolType.Json, JsonProtocol.Instance },
        };

        /// <summary>
        /// The protocols that clients may use.
        /// </summary>
        public static Dictionary<ProtocolType, IRpcProtocol> Protocols => protocols;

        public static IRpcProtocol GpBinaryV18 => GpBinaryByteProtocolV18.Instance;

        public static IRpcProtocol GpBinaryV162 => GpBinaryByteProtocolV16.Instance;

        public static IRpcProtocol Json => JsonProtocol.Instance;

        /// <summary>
        /// The limits that apply to peers that set none of their own.
        /// </summary>
        public static InboundController InboundController { get; set; } = new InboundController();

        /// <summary>
        /// When set, a custom type without a registered type is read as a RawCustomValue.
        /// </summary>
        public static bool AllowRawCustomValues { get; set; }

        /// <summary>
        /// The encoding of received strings.
        /// </summary>
        public static Encoding IncomingDataEncoding { get; set; } = Encoding.UTF8;

        public static void LogUsedProtocol(ProtocolType protocolType, string initVersion)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Client uses protocol {0}, init {1}", protocolType, initVersion);
            }
        }

        /// <summary>
        /// Parses the first message of a connection: an InitV3 or an InitV2 request.
        /// </summary>
        public static bool TryParseInitRequest(byte[] data, out InitRequest initRequest)
        {
            initRequest = null;
            if (data == null || data.Length == 0)
            {
                return false;
            }

            switch ((RtsMagicByte)data[0])
            {
                case RtsMagicByte.InitV3:
                    return data.Length > 11 && InitV3Handler.TryParseInitV3Request(data, 1, out initRequest);

                case RtsMagicByte.GpBinaryV2:
                    return TryParseInitV2Request(data, out initRequest);

                case RtsMagicByte.Initv2Get:
                case RtsMagicByte.Initv2Post:
                    return TryParseHttpInitRequest(data, out initRequest);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads the response object of an InitV2 response; null when there is none.
        /// </summary>
        public static object TryParseInitResponseObject(byte[] data, IRpcProtocol protocol)
        {
            if (!protocol.TryParseMessageHeader(data, out var header) || data.Length <= header.SizeInBytes
                || !RtsInitResponseMessage.TryParse(data, header.SizeInBytes))
            {
                return null;
            }

            var offset = header.SizeInBytes + RtsInitResponseMessage.SizeInBytes;
            if (offset >= data.Length || !protocol.TryParse(data, offset, data.Length - offset, out var result, out _, default(SerializeSetup)))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Reads an InitV3 response whose operation response starts at offset.
        /// </summary>
        public static bool TryParseInitV3Response(byte[] data, int offset, IRpcProtocol protocol, SerializeSetup setup, out InitV3Response response)
        {
            response = new InitV3Response();
            if (!protocol.TryParseOperationResponse(data, offset, setup, out var operationResponse, out var errorMsg))
            {
                response.ErrorCode = ErrorCode.InvalidOperationParameter;
                response.DebugString = errorMsg;
                return false;
            }

            response.ErrorCode = operationResponse.ReturnCode;
            response.DebugString = operationResponse.DebugMessage;
            if (operationResponse.Parameters != null && operationResponse.Parameters.TryGetValue(InitV3Parameters.CustomObject, out var responseObject))
            {
                response.ResponseObject = responseObject;
            }

            return true;
        }

        private static bool TryParseInitV2Request(byte[] data, out InitRequest initRequest)
        {
            initRequest = null;
            const int initMessageOffset = 2;
            if (data.Length < initMessageOffset + RtsInitMessage.SizeInBytes || data[1] != (byte)RtsMessageType.Init
                || !RtsInitMessage.TryParse(data, initMessageOffset, out var initMessage))
            {
                return false;
            }

            var protocol = GetProtocolByInitVersion(initMessage.ProtocolVersionMajor * 10 + initMessage.ProtocolVersionMinor);
            if (protocol == null)
            {
                log.WarnFormat("Unknown protocol version {0}.{1} in InitV2 request", initMessage.ProtocolVersionMajor, initMessage.ProtocolVersionMinor);
                return false;
            }

            LogUsedProtocol(protocol.ProtocolType, "v2");
            object initObject = null;
            var dictionaryOffset = initMessageOffset + RtsInitMessage.SizeInBytes;
            if (data.Length > dictionaryOffset)
            {
                if (!protocol.TryParse(data, dictionaryOffset, data.Length - dictionaryOffset, out var init, out var errorMsg, new SerializeSetup(CustomTypeCache.Instance, InboundController))
                    || !(init is Dictionary<byte, object> dictionary))
                {
                    log.WarnFormat("InitV2: failed to parse init data. errorMsg:{0}", errorMsg);
                    return false;
                }

                dictionary.TryGetValue(InitV3Parameters.CustomObject, out initObject);
            }

            initRequest = new InitRequest(initMessage.ApplicationId, initMessage.ClientVersion, protocol, null, null, initObject, initMessage.SdkId, initMessage.UsingIPv6, initMessage.ClientUsingDebugLib);
            return true;
        }

        private static bool TryParseHttpInitRequest(byte[] data, out InitRequest initRequest)
        {
            initRequest = null;
            var text = Encoding.ASCII.GetString(data);
            var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = text.Substring(0, Math.Max(0, headerEnd)).Split("\r\n");
            var requestLine = lines[0].Split(' ');
            if (headerEnd < 0 || requestLine.Length != 3)
            {
                return false;
            }

            var headers = new WebHeaderCollection();
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    return false;
                }

                headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }

            if (!Uri.TryCreate("http://" + (headers["Host"] ?? "localhost") + requestLine[1], UriKind.Absolute, out var uri))
            {
                return false;
            }

            var protocol = GetProtocolByName(headers["Sec-WebSocket-Protocol"]);
            if (protocol == null)
            {
                log.WarnFormat("No known protocol in HTTP init request: '{0}'", headers["Sec-WebSocket-Protocol"]);
                return false;
            }

            LogUsedProtocol(protocol.ProtocolType, "http");
            initRequest = new InitRequest(uri.AbsolutePath.Trim('/'), new Version(0, 0), protocol, uri, headers, null, 0, false, false)
            {
                WebSocketExpectInitRequest = HttpUtility.ParseQueryString(uri.Query)["init"] == "client",
            };
            return true;
        }

        private static IRpcProtocol GetProtocolByName(string subProtocols)
        {
            if (string.IsNullOrWhiteSpace(subProtocols))
            {
                subProtocols = nameof(ProtocolType.Json);
            }

            foreach (var name in subProtocols.Split(','))
            {
                if (Enum.TryParse(name.Trim(), out ProtocolType protocolType) && protocols.TryGetValue(protocolType, out var protocol))
                {
                    return protocol;
                }
            }

            return null;
        }

        private static IRpcProtocol GetProtocolByInitVersion(int initVersion)
        {
            foreach (var protocol in protocols.Values)
            {
                if (protocol is RpcProtocolBase rpcProtocol && rpcProtocol.InitVersion == initVersion)
                {
                    return protocol;
                }
            }

            return null;
        }
    }
}
