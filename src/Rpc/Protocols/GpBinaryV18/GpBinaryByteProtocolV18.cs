/*
 * Connects the GpBinary 1.8 reader and writer to the parse and write hooks of RpcProtocolBase
 * through one shared instance. Each parse method wraps the input array in a new ReadContext at the
 * given offset and hands it to the matching static method of GpBinaryByteReaderV18. Each write
 * method wraps the stream in a new WriteContext and hands it to the matching method of
 * GpBinaryByteWriterV18. The contexts are passed by ref, so what the reader records in them, such
 * as the error code read back for operation requests, is visible here after the call.
 */
using System;
using System.IO;
using PhotonHostRuntimeInterfaces;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryV18
{
    /// <summary>
    /// The GpBinary 1.8 protocol: bodies written by <see cref="GpBinaryByteWriterV18"/> and read by
    /// <see cref="GpBinaryByteReaderV18"/>.
    /// </summary>
    internal sealed class GpBinaryByteProtocolV18 : RpcProtocolBase
    {
        public static readonly GpBinaryByteProtocolV18 Instance = new GpBinaryByteProtocolV18();

        private GpBinaryByteProtocolV18()
            : base(ProtocolType.GpBinaryV18, 18, MessageContentType.Binary)
        {
        }

        /// <summary>
        /// This is the only parse entry that is given a length; the others read from offset to the
        /// end of the array.
        /// </summary>
        public override bool TryParse(byte[] data, int offset, int length, out object result, out string errorMsg, SerializeSetup setup)
        {
            var context = NewReadContext(data, offset, length, setup);
            // Reading starts at depth 0.
            return GpBinaryByteReaderV18.Read(ref context, out result, out errorMsg, 0);
        }

        public override bool TryParseOperationRequest(byte[] data, int offset, SerializeSetup setup, out OperationRequest operationRequest, out short errorCode, out string errorMsg)
        {
            var context = new ReadContext(data, setup, offset);
            var result = GpBinaryByteReaderV18.ReadOperationRequest(ref context, out operationRequest, out errorMsg);
            // The error code is copied from the context whether or not the read succeeded.
            errorCode = context.ErrorCode;
            // When reading fails without producing a request, a bare request is built from the
            // byte at offset, so the failure still carries that operation code. When offset is at
            // or past the end of data, operationRequest stays null.
            if (!result && operationRequest == null && offset < data.Length)
            {
                operationRequest = new OperationRequest(data[offset]);
            }

            return result;
        }

        public override bool TryParseOperationResponse(byte[] data, int offset, SerializeSetup setup, out OperationResponse operationResponse, out string errorMsg)
        {
            var context = new ReadContext(data, setup, offset);
            return GpBinaryByteReaderV18.TryReadOperationResponse(ref context, out operationResponse, out errorMsg);
        }

        public override bool TryParseEventData(byte[] data, int offset, SerializeSetup setup, out EventData eventData, out string errorMsg)
        {
            var context = new ReadContext(data, setup, offset);
            return GpBinaryByteReaderV18.ReadEventData(ref context, out eventData, out errorMsg);
        }

        public override bool TryParseDisconnectMessage(byte[] data, int offset, SerializeSetup setup, out DisconnectMessage disconnectMessage, out string errorMsg)
        {
            var context = new ReadContext(data, setup, offset);
            return GpBinaryByteReaderV18.TryReadDisconnectMessage(ref context, out disconnectMessage, out errorMsg);
        }

        protected override void Write(Stream stream, object value, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            // Writing starts at depth 0; each call builds a fresh context, so nothing carries over
            // between messages.
            GpBinaryByteWriterV18.Write(ref context, value, 0);
        }

        protected override void WriteOperationRequest(Stream stream, OperationRequest operationRequest, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriterV18.WriteOperationRequest(ref context, operationRequest);
        }

        protected override void WriteOperationResponse(Stream stream, OperationResponse operationResponse, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriterV18.WriteOperationResponse(ref context, operationResponse);
        }

        protected override void WriteEventData(Stream stream, IEventData eventData, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriterV18.WriteEventData(ref context, eventData);
        }

        protected override void WriteDisconnectMessage(Stream stream, DisconnectMessage message, SerializeSetup setup)
        {
            var context = new WriteContext(stream, setup);
            GpBinaryByteWriterV18.WriteDisconnectMessage(ref context, message);
        }

        /// <summary>
        /// The reader reads up to the end of its array, so a value that ends before it is copied out.
        /// </summary>
        private static ReadContext NewReadContext(byte[] data, int offset, int length, SerializeSetup setup)
        {
            // Example: with 100 bytes, offset 10 and length 90, the array is read in place from
            // 10. With length 50, those 50 bytes are copied into a new array that is read from 0.
            // If offset plus length runs past the array, Buffer.BlockCopy throws instead of
            // returning a context.
            if (offset + length == data.Length)
            {
                return new ReadContext(data, setup, offset);
            }

            var segment = new byte[length];
            Buffer.BlockCopy(data, offset, segment, 0, length);
            return new ReadContext(segment, setup, 0);
        }
    }
}
