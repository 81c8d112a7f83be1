/*
 * Round-trips every value kind the GpBinary 1.8 writer accepts through all four message types, and
 * checks refusal of unknown custom types, unsupported values and truncated data. A static
 * constructor registers `Point` in the global `CustomTypeCache.Instance` once, so every default
 * setup in this class can read it back. `Values(false)` gives what is written and `Values(true)`
 * what the reader should return. `AssertParameters` compares the two per key, by runtime type and
 * by value, using `Comparable` to turn raw custom values into text. Tests that flip
 * `Protocol.AllowRawCustomValues` restore it in a finally block.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;
    using Photon.SocketServer.Rpc.ValueTypes;

    using Xunit;

    /// <summary>
    /// Shares the "Statics" collection so that changes to the static raw custom value flag and to
    /// the global type cache are not made in parallel with other tests in that collection.
    /// </summary>
    [Collection("Statics")]
    public class GpBinaryV18Tests
    {
        private static readonly IRpcProtocol V18 = GpBinaryByteProtocolV18.Instance;

        static GpBinaryV18Tests()
        {
            // Code 71 with a two-byte payload: Point(1, 2) is written as { 1, 2 } and rebuilt from
            // bytes 0 and 1.
            CustomTypeCache.Instance.TryRegisterType(typeof(Point), 71, o => new[] { ((Point)o).X, ((Point)o).Y }, b => new Point(b[0], b[1]));
        }

        /// <summary>
        /// A registered custom type.
        /// </summary>
        private sealed class Point
        {
            public readonly byte X;

            public readonly byte Y;

            public Point(byte x, byte y)
            {
                this.X = x;
                this.Y = y;
            }

            /// <summary>
            /// Value equality lets the xUnit assertions compare read-back Points with the expected
            /// ones.
            /// </summary>
            public override bool Equals(object obj) => obj is Point p && p.X == this.X && p.Y == this.Y;

            /// <summary>
            /// X fills the high byte and Y the low byte: Point(1, 2) hashes to 258.
            /// </summary>
            public override int GetHashCode() => this.X << 8 | this.Y;
        }

        /// <summary>
        /// Every value type the writer accepts, with the value the reader gives back where it differs.
        /// Keys 46..48 are in this order so that a typed custom dictionary sits between other custom values.
        /// </summary>
        private static Dictionary<byte, object> Values(bool read)
        {
            // Only two entries differ between the written and the expected form. Key 25 is written
            // as decimal 1.25m and expected back as double 1.25. Key 35 is written as an ArrayList
            // and expected back as object[]. Codes 201, 98, 202 and 203 are not registered, so
            // they only round-trip while raw values are allowed.
            return new Dictionary<byte, object>
            {
                [0] = true, [1] = false, [2] = (byte)7, [3] = (byte)0, [4] = (short)-1234, [5] = (short)0,
                [6] = 0, [7] = 5, [8] = -5, [9] = 300, [10] = -300, [11] = int.MinValue, [12] = 70000,
                [13] = 0L, [14] = 5L, [15] = -5L, [16] = 300L, [17] = -300L, [18] = long.MinValue,
                [19] = 1.5f, [20] = 0f, [21] = -2.25, [22] = 0d, [23] = "h\u00e9llo", [24] = null,
                [25] = read ? (object)1.25 : 1.25m,
                [26] = new byte[] { 1, 2, 3 }, [27] = new short[] { 1, -2 }, [28] = new[] { 0, -1, 300 },
                [29] = new[] { 1L, long.MaxValue }, [30] = new[] { true, false, true, true, false, false, true, false, true },
                [31] = new[] { 1.5f }, [32] = new[] { 2.5 }, [33] = new[] { "a", "" },
                [34] = new object[] { 1, "x", null }, [35] = read ? new object[] { 2 } : new ArrayList { 2 },
                [36] = new[] { new Hashtable { { 1, "a" } } }, [37] = new[] { new Dictionary<byte, string> { { 1, "a" } } },
                [38] = new[] { new[] { 1, 2 }, new[] { 3 } },
                [39] = new Hashtable { { "k", 1 }, { (byte)2, new object[] { 3L } } },
                [40] = new Dictionary<object, object> { { "a", 1 }, { 2, "b" } },
                [41] = new Dictionary<byte, int> { { 1, -7 }, { 2, 0 } },
                [42] = new Dictionary<string, string[]> { { "s", new[] { "t" } } },
                [43] = new Dictionary<byte, Dictionary<string, short>> { { 1, new Dictionary<string, short> { { "x", 9 } } } },
                [44] = new Point(1, 2), [45] = new[] { new Point(3, 4), new Point(5, 6) },
                [46] = new RawCustomValue(201, new byte[] { 9, 8 }), [47] = new Dictionary<int, Point> { { 1, new Point(7, 8) } },
                [48] = new RawCustomValue(98, new byte[] { 7 }), [49] = Raw(202, 2), [50] = new[] { Raw(202, 1), Raw(203, 3) },
            };
        }

        /// <summary>
        /// Counts are compared first, so a missing or extra key is caught. Indexing `actual` throws
        /// on a key that was not read back.
        /// </summary>
        private static void AssertParameters(Dictionary<byte, object> actual)
        {
            var expected = Values(true);
            Assert.Equal(expected.Count, actual.Count);
            foreach (var pair in expected)
            {
                var value = actual[pair.Key];
                // Compares the types separately, so that equal-looking values of different types,
                // such as decimal and double, do not pass.
                Assert.Equal(pair.Value?.GetType(), value?.GetType());
                Assert.Equal(Comparable(pair.Value), Comparable(value));
            }
        }

        /// <summary>
        /// Element i is { code, i }: Raw(202, 2) holds { 202, 0 } and { 202, 1 }.
        /// </summary>
        private static RawCustomArray Raw(byte code, int count)
        {
            var array = new RawCustomArray(code, count);
            for (var i = 0; i < count; i++)
            {
                array[i] = new[] { code, (byte)i };
            }

            return array;
        }

        /// <summary>
        /// The raw custom values have no Equals(object), so they are compared as text.
        /// </summary>
        private static object Comparable(object value) => value switch
        {
            RawCustomValue raw => raw.Code + ":" + Convert.ToHexString(raw.Data),
            RawCustomArray raw => raw.Code + ":" + string.Join(",", raw.Cast<byte[]>().Select(Convert.ToHexString)),
            RawCustomArray[] raws => raws.Select(Comparable).ToArray(),
            _ => value,
        };

        private static void AssertHeader(byte[] data, RtsMessageType type)
        {
            // Only the two header bytes are checked; the body is verified by parsing.
            Assert.Equal(new byte[] { 243, (byte)type }, data[..2]);
        }

        [Fact]
        public void MessagesRoundTripEveryValueType()
        {
            var allowRaw = Protocol.AllowRawCustomValues;
            // Raw values are allowed so that the unregistered codes in the value set are read back
            // as RawCustomValue and RawCustomArray.
            Protocol.AllowRawCustomValues = true;
            try
            {
                var data = V18.SerializeOperationRequest(new OperationRequest(12, Values(false)), default);
                AssertHeader(data, RtsMessageType.Operation);
                // Offset 2 skips the two header bytes checked by `AssertHeader`.
                Assert.True(V18.TryParseOperationRequest(data, 2, default, out var request, out _, out var error), error);
                Assert.Equal(12, request.OperationCode);
                AssertParameters(request.Parameters);

                var response = new OperationResponse(13, Values(false)) { ReturnCode = -3, DebugMessage = "dbg" };
                data = V18.SerializeOperationResponse(response, default);
                AssertHeader(data, RtsMessageType.OperationResponse);
                Assert.True(V18.TryParseOperationResponse(data, 2, default, out response, out error), error);
                // The tuple uses byte and short so that its element types match the properties
                // being compared.
                Assert.Equal(((byte)13, (short)-3, "dbg"), (response.OperationCode, response.ReturnCode, response.DebugMessage));
                AssertParameters(response.Parameters);

                data = V18.SerializeEventData(new EventData(14, Values(false)), default);
                AssertHeader(data, RtsMessageType.Event);
                Assert.True(V18.TryParseEventData(data, 2, default, out var eventData, out error), error);
                Assert.Equal(14, eventData.Code);
                AssertParameters(eventData.Parameters);

                data = V18.SerializeDisconnectMessage(new DisconnectMessage(-2, "bye", Values(false)), default);
                AssertHeader(data, RtsMessageType.DisconnectMessage);
                Assert.True(V18.TryParseDisconnectMessage(data, 2, default, out var message, out error), error);
                Assert.Equal(((short)-2, "bye"), (message.Code, message.Message));
                AssertParameters(message.Parameters);

                // A nested array of a custom type that only the writer knows arrives as raw arrays.
                var writerTypes = new CustomTypeCache();
                // This cache maps Point to code 204 and writes only X, with no deserializer. It is
                // used only for writing, so the reader must fall back to raw arrays.
                writerTypes.TryRegisterType(typeof(Point), 204, o => new[] { ((Point)o).X }, null);
                var nested = new[] { new[] { new Point(1, 0) }, new[] { new Point(2, 0), new Point(3, 0) } };
                data = V18.SerializeEventData(new EventData(15, new Dictionary<byte, object> { [0] = nested }), new SerializeSetup(writerTypes));
                Assert.True(V18.TryParseEventData(data, 2, default, out eventData, out error), error);
                // Point(1, 0) contributes X = 1, giving "204:01". The second inner array gives
                // "204:02,03". Each inner array becomes one RawCustomArray, and `Comparable` maps
                // the outer array to these strings.
                Assert.Equal(new object[] { "204:01", "204:02,03" }, Comparable(eventData.Parameters[0]));
            }
            finally
            {
                Protocol.AllowRawCustomValues = allowRaw;
            }
        }

        [Fact]
        public void UnknownCustomTypeAndTruncatedDataFail()
        {
            var allowRaw = Protocol.AllowRawCustomValues;
            Protocol.AllowRawCustomValues = false;
            try
            {
                // Code 201 is unregistered, so with raw values disallowed the event that carries
                // it cannot be read.
                var data = V18.SerializeEventData(new EventData(1, new Dictionary<byte, object> { [0] = new RawCustomValue(201, new byte[1]) }), default);
                Assert.False(V18.TryParseEventData(data, 2, default, out _, out _));
                // A char array is not a type the writer accepts, and serializing it throws
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => V18.SerializeEventData(new EventData(1, new Dictionary<byte, object> { [0] = new[] { 'a' } }), default));
            }
            finally
            {
                Protocol.AllowRawCustomValues = allowRaw;
            }

            foreach (var value in new object[] { new byte[] { 1, 2, 3 }, new[] { new Dictionary<byte, string> { { 1, "a" } } } })
            {
                var request = V18.SerializeOperationRequest(new OperationRequest(1, new Dictionary<byte, object> { [0] = value }), default);
                // Dropping the last byte must fail both for a flat byte array and for an array of
                // typed dictionaries.
                Assert.False(V18.TryParseOperationRequest(request[..^1], 2, default, out _, out _, out _));
            }
        }
    }
}
