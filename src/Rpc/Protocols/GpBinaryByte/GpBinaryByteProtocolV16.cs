/*
 * A single shared protocol object, reachable through Instance, that connects the base class's
 * parse and write entry points to GpBinaryByteReader and GpBinaryByteWriter. Each parse method
 * wraps the input bytes in a BigEndianBinaryReader inside a new ReadContext16 and asks the reader
 * for one expected GpType. The typed cast of the result happens here. Each write method wraps the
 * target stream and setup in a new WriteContext and calls the matching writer method at depth 0.
 * No state is kept between calls, so one instance can serve every caller.
 */
using System.IO;
using ExitGames.IO;
using PhotonHostRuntimeInterfaces;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryByte
{
    /// <summary>
    /// The GpBinary 1.6 protocol: bodies written by <see cref="GpBinaryByteWriter"/> and read by
    /// <see cref="GpBinaryByteReader"/>.
    /// </summary>
    internal sealed class GpBinaryByteProtocolV16 : RpcProtocolBase
    {
        public static readonly GpBinaryByteProtocolV16 Instance = new GpBinaryByteProtocolV16();

        private GpBinaryByteProtocolV16()
            : base(ProtocolType.GpBinaryV16, 16, MessageContentType.Binary)
        {
        }

        /// <summary>
        /// Reads one whole value, type code first, from exactly length bytes starting at offset.
        /// </summary>
        public override bool TryParse(byte[] data, int offset, int length, out object result, out string errorMsg, SerializeSetup setup)
        {
            var context = new ReadContext16(new BigEndianBinaryReader(data, offset, length), setup);
            return GpBinaryByteReader.TryRead(ref context, GpType.Unknown, out result, out errorMsg);
        }

        public override bool TryParseOperationRequest(byte[] data, int offset, SerializeSetup setup, out OperationRequest operationRequest, out short errorCode, out string errorMsg)
        {
            var context = NewReadContext(data, offset, setup);
            var result = GpBinaryByteReader.TryRead(ref context, GpType.OperationRequest, out var value, out errorMsg);
            operationRequest = (OperationRequest)value;
            // TryRead sets FailedToReadOperationRequestFromPeer on any failure except a limit
            // violation. After a success the code can still be
            // OperationParameterMaxElementsExceeded when the InboundController only logs
            // violations.
            errorCode = context.ErrorCode;
            // The reader may fail before any request object exists, for example when the data ends
            // early. If at least one byte is left at offset, a request holding only the operation
            // code is returned, so the caller still learns which operation failed. With offset at
            // the end of data it stays null.
            if (!result && operationRequest == null && offset < data.Length)
            {
                operationRequest = new OperationRequest(data[offset]);
            }

            return result;
        }

        public override bool TryParseOperationResponse(byte[] data, int offset, SerializeSetup setup, out OperationResponse operationResponse, out string errorMsg)
        {
            var context = NewReadContext(data, offset, setup);
            var result = GpBinaryByteReader.TryRead(ref context, GpType.OperationResponse, out var value, out errorMsg);
            // A failed response read yields null, even though the reader may already have built a
            // partial object.
            operationResponse = result ? (OperationResponse)value : null;
            return result;
        }

        public override bool TryParseEventData(byte[] data, int offset, SerializeSetup setup, out EventData eventData, out string errorMsg)
        {
            var context = NewReadContext(data, offset, setup);
            var result = GpBinaryByteReader.TryRead(ref context, GpType.EventData, out var value, out errorMsg);
            // The cast value is passed on whether or not the read succeeded. It is null after an
            // early end of data, and otherwise it may be an EventData whose parameters were never
            // assigned.
            eventData = (EventData)value;
            return result;
        }

        public override bool TryParseDisconnectMessage(byte[] data, int offset, SerializeSetup setup, out DisconnectMessage disconnectMessage, out string errorMsg)
        {
            var context = NewReadContext(data, offset, setup);
            var result = GpBinaryByteReader.TryRead(ref context, GpType.DisconnectMessage, out var value, out errorMsg);
            disconnectMessage = result ? (DisconnectMessage)value : null;
            return result;
        }

        protected override void Write(Stream stream, object value, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            // Depth starts at 0; the writer adds a step for each nested value.
            GpBinaryByteWriter.Write(ref context, value, 0);
        }

        protected override void WriteOperationRequest(Stream stream, OperationRequest operationRequest, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriter.WriteOperationRequest(ref context, operationRequest);
        }

        protected override void WriteOperationResponse(Stream stream, OperationResponse operationResponse, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriter.WriteOperationResponse(ref context, operationResponse);
        }

        protected override void WriteEventData(Stream stream, IEventData eventData, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriter.WriteEventData(ref context, eventData);
        }

        protected override void WriteDisconnectMessage(Stream stream, DisconnectMessage message, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriter.WriteDisconnectMessage(ref context, message);
        }

        /// <summary>
        /// A message body runs to the end of data.
        /// </summary>
        private static ReadContext16 NewReadContext(byte[] data, int offset, SerializeSetup setup)
        {
            // Message bodies carry no length of their own, so the reader is bounded by the end of
            // the array. Limits that compare against the remaining bytes therefore count
            // everything after offset.
            return new ReadContext16(new BigEndianBinaryReader(data, offset, data.Length - offset), setup);
        }
    }
}
