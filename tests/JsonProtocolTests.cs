/*
 * Checks the Json protocol: all four message types and a bare value round-trip, values come back
 * as JSON's own types, and malformed bodies are refused with `InvalidOperationParameter` and a
 * message. Serialized data starts with a two-byte header followed by UTF-8 JSON text. The parsers
 * are given offset 2 to skip that header.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Rpc.Protocols.Json;

    using Xunit;

    public class JsonProtocolTests
    {
        private static readonly IRpcProtocol Json = JsonProtocol.Instance;

        [Fact]
        public void MessagesRoundTrip()
        {
            // The string at key 1 holds a quote, a backslash, a newline, a control character and a
            // non-ASCII letter, so each kind of escaping is exercised.
            var parameters = new Dictionary<byte, object>
            {
                { 1, "q\"\\\n\u0001é" }, { 2, (byte)7 }, { 3, 5000000000L }, { 4, 1.5 }, { 5, true }, { 6, null },
                { 7, new[] { 1, 2 } }, { 8, new Hashtable { { "k", new object[] { "v", false } } } },
                { 9, new Dictionary<int, string> { { 1, "x" } } }, { 10, new byte[] { 1, 2 } },
            };
            var data = Json.SerializeOperationRequest(new OperationRequest(5, parameters), default);
            Assert.True(Json.TryParseMessageHeader(data, out var header));
            Assert.Equal(RtsMessageType.Operation, header.MessageType);
            // The body after the header is plain UTF-8 JSON, with the operation code first and the
            // parameters as an object.
            Assert.StartsWith("{\"code\":5,\"params\":{", Encoding.UTF8.GetString(data, 2, data.Length - 2));
            Assert.True(Json.TryParseOperationRequest(data, 2, default, out var request, out var errorCode, out var errorMsg), errorMsg);
            Assert.Equal(0, errorCode);
            Assert.Equal(5, request.OperationCode);
            // Values come back as JSON types. Byte 7 compares as int 7, 5000000000 stays a long
            // because it is outside the int range, and the int array becomes an object array.
            Assert.Equal(new object[] { "q\"\\\n\u0001é", 7, 5000000000L, 1.5, true, null, new object[] { 1, 2 } }, Enumerable.Range(1, 7).Select(i => request[(byte)i]));
            Assert.Equal(new object[] { "v", false }, ((Hashtable)request[8])["k"]);
            // A typed dictionary comes back as a Hashtable whose keys are strings, because JSON
            // object keys are always text.
            Assert.Equal("x", ((Hashtable)request[9])["1"]);
            // A byte array is written as base64 text: { 1, 2 } gives "AQI=".
            Assert.Equal("AQI=", request[10]);

            data = Json.SerializeOperationResponse(new OperationResponse(7, new Dictionary<byte, object> { { 1, "x" } }) { ReturnCode = -3, DebugMessage = "bad" }, default);
            Assert.True(Json.TryParseOperationResponse(data, 2, default, out var response, out errorMsg), errorMsg);
            Assert.Equal("7 -3 bad x", $"{response.OperationCode} {response.ReturnCode} {response.DebugMessage} {response[1]}");

            // Key 255, the largest byte, checks the top of the parameter key range.
            data = Json.SerializeEventData(new EventData(9, new Dictionary<byte, object> { { 255, new[] { "s" } } }), default);
            Assert.True(Json.TryParseEventData(data, 2, default, out var eventData, out errorMsg), errorMsg);
            Assert.Equal(9, eventData.Code);
            Assert.Equal(new object[] { "s" }, eventData[255]);

            data = Json.SerializeDisconnectMessage(new DisconnectMessage(-4, "bye"), default);
            Assert.True(Json.TryParseDisconnectMessage(data, 2, default, out var disconnect, out errorMsg), errorMsg);
            // A disconnect message without parameters reads back with an empty parameter
            // dictionary, not null.
            Assert.Equal("-4 bye 0", $"{disconnect.Code} {disconnect.Message} {disconnect.Parameters.Count}");

            data = Json.SerializeMessage(-2.5e-7, default);
            Assert.True(Json.TryParse(data, 2, data.Length - 2, out var value, out errorMsg, default), errorMsg);
            Assert.Equal(-2.5e-7, value);

            // NaN has no JSON form, so the writer throws.
            Assert.Throws<NotSupportedException>(() => Json.SerializeMessage(double.NaN, default));
        }

        [Fact]
        public void BrokenJsonIsRefused()
        {
            // Each body breaks a different rule: truncation, trailing text, a string code, code
            // 256 outside the byte range, an array root, a non-numeric key, a trailing comma, a
            // bad escape, a misspelled literal, a lone minus, an unquoted key, an unterminated
            // string, empty input and 100000 open brackets.
            var bodies = new[]
            {
                "{\"code\":5,", "{\"code\":5}x", "{\"code\":\"5\"}", "{\"code\":256}", "[1]", "{\"code\":5,\"params\":{\"a\":1}}",
                "{\"code\":5,\"params\":[1,]}", "{\"code\":5,\"params\":{\"1\":\"a\\q\"}}", "{\"code\":5,\"params\":{\"1\":tru}}",
                "{\"code\":-}", "{code:5}", "\"abc", "", new string('[', 100000),
            };
            foreach (var body in bodies)
            {
                // The bodies are prefixed with the same two header bytes that the parser skips at
                // offset 2.
                var data = new byte[] { 243, 2 }.Concat(Encoding.UTF8.GetBytes(body)).ToArray();
                Assert.False(Json.TryParseOperationRequest(data, 2, default, out _, out var errorCode, out var errorMsg), body);
                Assert.Equal(ErrorCode.InvalidOperationParameter, errorCode);
                Assert.False(string.IsNullOrEmpty(errorMsg), body);
            }

            var text = Encoding.UTF8.GetBytes("  [1, {\"a\": 2} ");
            Assert.False(Json.TryParse(text, 0, text.Length, out var result, out var message, default));
            Assert.Null(result);
            // Positions count from the start of the text. The array is still open after '}' at 13
            // and the space at 14, so parsing stops at 15, the end of the input.
            Assert.Equal("Expected ',' or ']' at position 15", message);
        }
    }
}
