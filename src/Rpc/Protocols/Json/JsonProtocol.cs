using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PhotonHostRuntimeInterfaces;

namespace Photon.SocketServer.Rpc.Protocols.Json
{
    /// <summary>
    /// The Json protocol: bodies written as UTF-8 JSON text by <see cref="JsonWriter"/> and read by
    /// <see cref="JsonParser"/>.
    /// </summary>
    /// <remarks>
    /// A message is the 2-byte header of <see cref="RpcProtocolBase"/>, then its body as one JSON
    /// value:
    /// <list type="bullet">
    /// <item>Operation request: {"code":5,"params":{"1":"a","2":3}}.</item>
    /// <item>Operation response: {"code":5,"returnCode":0,"debugMessage":null,"params":{..}}.</item>
    /// <item>Event: {"code":5,"params":{..}}.</item>
    /// <item>Disconnect message: {"code":5,"message":"..","params":{..}}.</item>
    /// <item>Message: the value itself.</item>
    /// </list>
    /// "code" and "returnCode" are required numbers, "debugMessage" and "message" a string or null.
    /// "params" is an object whose keys are parameter codes (0 to 255); it is written as {} for
    /// null parameters and read as empty parameters when missing or null. Other members are ignored.
    /// Values: null, true and false; byte, short, int, long, float and double are written as numbers,
    /// and numbers are read as int when integral and in range, else long, else double; strings;
    /// byte[] is written as a base64 string and read back as that string; other arrays are written as
    /// JSON arrays and read as object[]; Hashtable and Dictionary values are written as JSON objects
    /// with their keys as strings, and JSON objects are read as Hashtable with string keys (outside
    /// "params"). Other types, NaN and infinities cannot be written.
    /// There is no binary init request for this protocol.
    /// </remarks>
    internal sealed class JsonProtocol : RpcProtocolBase
    {
        public static readonly JsonProtocol Instance = new JsonProtocol();

        private static readonly Dictionary<byte, object> NoParameters = new Dictionary<byte, object>();

        private JsonProtocol()
            : base(ProtocolType.Json, 0, MessageContentType.Text)
        {
        }

        public override bool TryParse(byte[] data, int offset, int length, out object result, out string errorMsg, SerializeSetup setup)
        {
            return JsonParser.TryParse(data, offset, length, out result, out errorMsg);
        }

        public override bool TryParseOperationRequest(byte[] data, int offset, SerializeSetup setup, out OperationRequest operationRequest, out short errorCode, out string errorMsg)
        {
            operationRequest = null;
            errorCode = ErrorCode.InvalidOperationParameter;
            if (!TryParseBody(data, offset, out var body, out errorMsg) || !TryGetNumber(body, "code", byte.MinValue, byte.MaxValue, out var code, out errorMsg))
            {
                return false;
            }

            operationRequest = new OperationRequest((byte)code);
            if (!TryGetParameters(body, out var parameters, out errorMsg))
            {
                return false;
            }

            operationRequest.Parameters = parameters;
            errorCode = 0;
            return true;
        }

        public override bool TryParseOperationResponse(byte[] data, int offset, SerializeSetup setup, out OperationResponse operationResponse, out string errorMsg)
        {
            operationResponse = null;
            if (!TryParseBody(data, offset, out var body, out errorMsg)
                || !TryGetNumber(body, "code", byte.MinValue, byte.MaxValue, out var code, out errorMsg)
                || !TryGetNumber(body, "returnCode", short.MinValue, short.MaxValue, out var returnCode, out errorMsg)
                || !TryGetString(body, "debugMessage", out var debugMessage, out errorMsg)
                || !TryGetParameters(body, out var parameters, out errorMsg))
            {
                return false;
            }

            operationResponse = new OperationResponse((byte)code, parameters) { ReturnCode = (short)returnCode, DebugMessage = debugMessage };
            return true;
        }

        public override bool TryParseEventData(byte[] data, int offset, SerializeSetup setup, out EventData eventData, out string errorMsg)
        {
            eventData = null;
            if (!TryParseBody(data, offset, out var body, out errorMsg)
                || !TryGetNumber(body, "code", byte.MinValue, byte.MaxValue, out var code, out errorMsg)
                || !TryGetParameters(body, out var parameters, out errorMsg))
            {
                return false;
            }

            eventData = new EventData((byte)code, parameters);
            return true;
        }

        public override bool TryParseDisconnectMessage(byte[] data, int offset, SerializeSetup setup, out DisconnectMessage disconnectMessage, out string errorMsg)
        {
            disconnectMessage = null;
            if (!TryParseBody(data, offset, out var body, out errorMsg)
                || !TryGetNumber(body, "code", short.MinValue, short.MaxValue, out var code, out errorMsg)
                || !TryGetString(body, "message", out var message, out errorMsg)
                || !TryGetParameters(body, out var parameters, out errorMsg))
            {
                return false;
            }

            disconnectMessage = new DisconnectMessage((short)code, message, parameters);
            return true;
        }

        protected override void Write(Stream stream, object value, SerializeSetup setup)
        {
            JsonWriter.Write(stream, value);
        }

        protected override void WriteOperationRequest(Stream stream, OperationRequest operationRequest, SerializeSetup setup)
        {
            JsonWriter.Write(stream, new OrderedDictionary<string, object>
            {
                { "code", operationRequest.OperationCode },
                { "params", operationRequest.Parameters ?? NoParameters },
            });
        }

        protected override void WriteOperationResponse(Stream stream, OperationResponse operationResponse, SerializeSetup setup)
        {
            JsonWriter.Write(stream, new OrderedDictionary<string, object>
            {
                { "code", operationResponse.OperationCode },
                { "returnCode", operationResponse.ReturnCode },
                { "debugMessage", operationResponse.DebugMessage },
                { "params", operationResponse.Parameters ?? NoParameters },
            });
        }

        protected override void WriteEventData(Stream stream, IEventData eventData, SerializeSetup setup)
        {
            JsonWriter.Write(stream, new OrderedDictionary<string, object>
            {
                { "code", eventData.Code },
                { "params", eventData.Parameters ?? NoParameters },
            });
        }

        protected override void WriteDisconnectMessage(Stream stream, DisconnectMessage message, SerializeSetup setup)
        {
            JsonWriter.Write(stream, new OrderedDictionary<string, object>
            {
                { "code", message.Code },
                { "message", message.Message },
                { "params", message.Parameters ?? NoParameters },
            });
        }

        /// <summary>
        /// Parses the body from offset to the end of data; it must be a JSON object.
        /// </summary>
        private static bool TryParseBody(byte[] data, int offset, out Hashtable body, out string errorMsg)
        {
            body = null;
            if (!JsonParser.TryParse(data, offset, data.Length - offset, out var result, out errorMsg))
            {
                return false;
            }

            body = result as Hashtable;
            if (body == null)
            {
                errorMsg = "The message body is not a JSON object";
            }

            return body != null;
        }

        private static bool TryGetNumber(Hashtable body, string name, int min, int max, out int value, out string errorMsg)
        {
            if (body[name] is int number && number >= min && number <= max)
            {
                value = number;
                errorMsg = string.Empty;
                return true;
            }

            value = 0;
            errorMsg = $"'{name}' must be a number from {min} to {max}";
            return false;
        }

        private static bool TryGetString(Hashtable body, string name, out string value, out string errorMsg)
        {
            value = body[name] as string;
            errorMsg = value == null && body[name] != null ? $"'{name}' must be a string or null" : string.Empty;
            return errorMsg.Length == 0;
        }

        private static bool TryGetParameters(Hashtable body, out Dictionary<byte, object> parameters, out string errorMsg)
        {
            parameters = new Dictionary<byte, object>();
            errorMsg = string.Empty;
            if (body["params"] == null)
            {
                return true;
            }

            if (!(body["params"] is Hashtable table))
            {
                errorMsg = "'params' must be an object";
                return false;
            }

            foreach (DictionaryEntry entry in table)
            {
                if (!byte.TryParse((string)entry.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var key))
                {
                    errorMsg = $"'params' has a key that is not a parameter code: '{entry.Key}'";
                    return false;
                }

                parameters[key] = entry.Value;
            }

            return true;
        }
    }
}
