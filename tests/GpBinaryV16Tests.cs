/*
 * Round-trips operation requests, disconnect messages and custom types through the GpBinary 1.6
 * protocol singleton and checks that broken or over-limit input is refused. Each test serializes
 * with the protocol, then parses the bytes back from offset `H`, just past the header. The custom
 * type test changes the static `Protocol.AllowRawCustomValues` and restores it afterwards. The
 * class therefore shares the "Statics" collection with the other test class that touches that
 * flag.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryByte;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;
    using Photon.SocketServer.Rpc.ValueTypes;

    using Xunit;

    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so tests that flip the static raw
    /// custom value flag cannot interfere with each other.
    /// </summary>
    [Collection("Statics")]
    public class GpBinaryV16Tests
    {
        private static readonly IRpcProtocol P = GpBinaryByteProtocolV16.Instance;

        /// <summary>
        /// Parsers are given this offset so they skip the header and read only the body.
        /// </summary>
        private static int H => P.HeaderSize;

        /// <summary>
        /// Built anew on each call, so a test can mutate what it reads back and still compare
        /// against an untouched copy. It covers null, every scalar width, a non-ASCII string,
        /// nested Hashtables and object arrays, typed dictionaries, jagged and empty arrays, and an
        /// array of parameter dictionaries.
        /// </summary>
        private static Dictionary<byte, object> Values() => new Dictionary<byte, object>
        {
            { 0, null }, { 1, true }, { 2, (byte)200 }, { 3, (short)-3 }, { 4, -70000 }, { 5, long.MinValue },
            { 6, 1.5f }, { 7, -2.25 }, { 8, "grüße" },
            { 9, new Hashtable { { 1, "a" }, { "b", new object[] { 2L, null } } } },
            { 10, new Dictionary<string, int[]> { { "k", new[] { 1, 2 } } } },
            { 11, new byte[] { 1, 2, 3 } }, { 12, new[] { -1, 5 } }, { 13, new[] { "x", "" } },
            { 14, new object[] { (byte)1, "y", new Hashtable() } },
            { 15, new[] { new[] { 1.5, 2.0 }, new double[0] } },
            { 16, new[] { new Dictionary<byte, object> { { 1, "v" } } } },
            { 17, new[] { true, false } },
        };

        [Fact]
        public void RequestCarriesEveryValueKind()
        {
            var parameters = Values();
            // Keys 20 to 23 carry whole messages as parameter values, so nested message
            // serialization is exercised inside a request.
            parameters[20] = new EventData(3, new Dictionary<byte, object> { { 1, "e" } });
            parameters[21] = new OperationRequest(4, new Dictionary<byte, object> { { 1, 4 } });
            parameters[22] = new OperationResponse(5) { ReturnCode = -1, DebugMessage = "d" };
            parameters[23] = new DisconnectMessage(6, "m");
            var data = P.SerializeOperationRequest(new OperationRequest(8, parameters), default);

            // The reader's error text is passed as the assertion message, so a failed parse shows
            // why it failed.
            Assert.True(P.TryParseOperationRequest(data, H, default, out var request, out _, out var errorMsg), errorMsg);
            Assert.Equal(8, request.OperationCode);
            var read = request.Parameters;
            Assert.Equal("e", ((EventData)read[20]).Parameters[1]);
            Assert.Equal(4, ((OperationRequest)read[21]).Parameters[1]);
            var response = (OperationResponse)read[22];
            Assert.Equal((5, -1, "d"), (response.OperationCode, response.ReturnCode, response.DebugMessage));
            var message = (DisconnectMessage)read[23];
            Assert.Equal((6, "m"), (message.Code, message.Message));
            // The nested messages are checked one by one above and then removed, so that what
            // remains is comparable with a fresh `Values()`.
            for (byte key = 20; key < 24; key++)
            {
                read.Remove(key);
            }

            Assert.Equal(Values(), read);
            // Pins the runtime type of every value, so a byte that comes back as an int, or a
            // typed dictionary that comes back as another collection, fails even if its contents
            // compare equal.
            Assert.Equal(Values().Values.Select(v => v?.GetType()), read.Values.Select(v => v?.GetType()));
        }

        [Fact]
        public void DisconnectMessageRoundTrip()
        {
            // A null message text and a full parameter set check that null survives as null and
            // that parameters ride along with the code.
            var message = new DisconnectMessage(-2, null, Values());
            Assert.True(P.TryParseDisconnectMessage(P.SerializeDisconnectMessage(message, default), H, default, out var readMessage, out _));
            Assert.Equal((-2, null), (readMessage.Code, readMessage.Message));
            Assert.Equal(Values(), readMessage.Parameters);
        }

        /// <summary>
        /// Registered only in the local cache of the custom type test, so parsing with the default
        /// setup cannot map it back.
        /// </summary>
        private class Point
        {
            public byte X;
        }

        [Fact]
        public void CustomTypesUseTheSetupCacheOrAreReadRaw()
        {
            var cache = new CustomTypeCache();
            // Code 42 and a one-byte payload: Point { X = 5 } is written as { 5 } and read back by
            // building a Point from byte 0.
            cache.TryRegisterType(typeof(Point), 42, o => new[] { ((Point)o).X }, b => new Point { X = b[0] });
            var parameters = new Dictionary<byte, object>
            {
                { 1, new Point { X = 5 } },
                { 2, new[] { new Point { X = 6 } } },
                { 3, new Dictionary<string, Point> { { "p", new Point { X = 7 } } } },
            };
            // The same cache is used to write the bare value, the array element and the typed
            // dictionary value.
            var data = P.SerializeOperationRequest(new OperationRequest(1, parameters), new SerializeSetup(cache));

            Assert.True(P.TryParseOperationRequest(data, H, new SerializeSetup(cache), out var request, out _, out var errorMsg), errorMsg);
            Assert.Equal(5, ((Point)request[1]).X);
            Assert.Equal(6, ((Point[])request[2])[0].X);
            Assert.Equal(7, ((Dictionary<string, Point>)request[3])["p"].X);

            // The static flag is saved here and restored in the finally block, so a failing
            // assertion cannot leak the changed setting.
            var allowRaw = Protocol.AllowRawCustomValues;
            try
            {
                Protocol.AllowRawCustomValues = false;
                // Without the cache and with raw values disallowed, reading code 42 fails and the
                // error names the custom type.
                Assert.False(P.TryParseOperationRequest(data, H, default, out _, out _, out errorMsg));
                Assert.Contains("custom type", errorMsg);

                Protocol.AllowRawCustomValues = true;
                Assert.True(P.TryParseOperationRequest(data, H, default, out request, out _, out errorMsg), errorMsg);
                // With raw values allowed, the bytes are kept unconverted: code 42 with data { 5
                // }, the serializer's output for X = 5.
                var raw = Assert.IsType<RawCustomValue>(request[1]);
                Assert.Equal(42, raw.Code);
                Assert.Equal(new byte[] { 5 }, raw.Data);
                // An array of the custom type arrives as a RawCustomValue array, whose first
                // element holds X = 6.
                Assert.Equal(6, ((RawCustomValue[])request[2])[0].Data[0]);
            }
            finally
            {
                Protocol.AllowRawCustomValues = allowRaw;
            }
        }

        [Fact]
        public void TruncatedDataIsRefused()
        {
            var parameters = Values();
            // Each case pairs a serialized message with a parser that returns (ok, error). For
            // requests, ok is also true when the parse fails with any code other than
            // FailedToReadOperationRequestFromPeer, so a wrong error code fails the test as well.
            var cases = new (byte[] Data, Func<byte[], (bool Ok, string Error)> Parse)[]
            {
                (P.SerializeOperationRequest(new OperationRequest(1, parameters), default),
                    d => (P.TryParseOperationRequest(d, H, default, out _, out var code, out var e) || code != PhotonErrorCodes.FailedToReadOperationRequestFromPeer, e)),
                (P.SerializeOperationResponse(new OperationResponse(2, parameters) { DebugMessage = "d" }, default),
                    d => (P.TryParseOperationResponse(d, H, default, out _, out var e), e)),
                (P.SerializeEventData(new EventData(3, parameters), default), d => (P.TryParseEventData(d, H, default, out _, out var e), e)),
                (P.SerializeDisconnectMessage(new DisconnectMessage(4, "m", parameters), default),
                    d => (P.TryParseDisconnectMessage(d, H, default, out _, out var e), e)),
                (P.SerializeMessage(parameters, default), d => (P.TryParse(d, H, d.Length - H, out _, out var e, default), e)),
            };

            foreach (var (data, parse) in cases)
            {
                // Every prefix from the bare header up to one byte short of the whole message is
                // tried, so truncation at each position inside the body must be reported with a
                // non-empty error.
                for (var length = H; length < data.Length; length++)
                {
                    var (ok, error) = parse(data[..length]);
                    Assert.False(ok);
                    Assert.NotEmpty(error);
                }
            }
        }

        [Fact]
        public void ParameterCountLimitGivesTheReadersErrorCode()
        {
            // With logging-only mode turned off, a limit violation makes the parse fail.
            var controller = new InboundController(0, 10, 0, 10) { OnlyLogLimitsViolations = false };
            // Operation 1, parameter 2 may hold at most two elements.
            controller.SetupOperationParameter(1, 2, new ParameterData(InboundController.PROVIDE_NO_INFO, countLimit: 2));
            var setup = new SerializeSetup(CustomTypeCache.Instance, controller);

            // Serialized without the controller, so the limit is applied only when reading.
            var data = P.SerializeOperationRequest(new OperationRequest(1, new Dictionary<byte, object> { { 2, new object[] { 1, 2 } } }), default);
            Assert.True(P.TryParseOperationRequest(data, H, setup, out _, out _, out _));

            data = P.SerializeOperationRequest(new OperationRequest(1, new Dictionary<byte, object> { { 2, new object[] { 1, 2, 3 } } }), default);
            // Three elements exceed the limit of 2.
            Assert.False(P.TryParseOperationRequest(data, H, setup, out var request, out var errorCode, out var errorMsg));
            // The controller's own error code is returned, not the generic read failure.
            Assert.Equal(PhotonErrorCodes.OperationParameterMaxElementsExceeded, errorCode);
            // The request comes back with its operation code even though the parse failed.
            Assert.Equal(1, request.OperationCode);
            Assert.Contains("limit_2", errorMsg);
        }
    }
}
