/*
 * Parses GpBinary 1.6 data as a table-driven recursive descent. A static table maps each GpType
 * code to a body reader. Read takes a type descriptor through ReadType, which recurses into array
 * element types, dictionary key and value types and custom codes, and builds a body reader for
 * them; that reader then consumes the body. Every reader takes the ReadContext16 by ref, so reader
 * position, error code, limits and metadata changes reach the caller. A top-level request's
 * parameters go through the InboundController: each parameter gets its limits and metadata before
 * its value is read, CheckLimit consumes the element limit once, and sizes are checked afterwards.
 * TryRead is the only entry point, and it turns an early end of data into an error message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;
using Photon.SocketServer.Rpc.ValueTypes;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryByte
{
    /// <summary>
    /// Reads what <see cref="GpBinaryByteWriter"/> writes. Data that ends early is refused with an
    /// error message.
    /// </summary>
    internal static class GpBinaryByteReader
    {
        /// <summary>
        /// Depth at which the reader stops. A value and its body count a step each, and so does each
        /// element type of an array or dictionary type, so this admits the nesting that the writer
        /// allows.
        /// </summary>
        private const int MaxDepth = 3 * GlobalProtocolTraits.MAX_DEPTH;

        /// <summary>
        /// The body readers by code; the one of Unknown (object) reads a whole value.
        /// </summary>
        private static readonly ReadDelegate[] bodyReaders = new ReadDelegate[256];

        /// <summary>
        /// depth counts nesting steps and is compared against MaxDepth in ReadType.
        /// </summary>
        private delegate bool ReadDelegate(ref ReadContext16 context, out object result, out string errorMsg, int depth);

        /// <summary>
        /// Codes without an entry stay null, and ReadType reports them as unknown. That includes
        /// Array, Dictionary and Custom, which always get a reader built for their element types
        /// instead.
        /// </summary>
        static GpBinaryByteReader()
        {
            // Unknown stands for object, so its body is a complete value with its own type code.
            bodyReaders[(int)GpType.Unknown] = Read;
            bodyReaders[(int)GpType.Null] = (ref ReadContext16 c, out object r, out string e, int d) => Done(null, out r, out e);
            // Any nonzero byte reads as true.
            bodyReaders[(int)GpType.Boolean] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadByte() != 0, out r, out e);
            bodyReaders[(int)GpType.Byte] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadByte(), out r, out e);
            bodyReaders[(int)GpType.Short] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadInt16(), out r, out e);
            bodyReaders[(int)GpType.Integer] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadInt32(), out r, out e);
            bodyReaders[(int)GpType.Long] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadInt64(), out r, out e);
            bodyReaders[(int)GpType.Float] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadSingle(), out r, out e);
            bodyReaders[(int)GpType.Double] = (ref ReadContext16 c, out object r, out string e, int d) => Done(c.Reader.ReadDouble(), out r, out e);
            bodyReaders[(int)GpType.String] = ReadString;
            // A Hashtable maps object to object, so each key and each value is read as a whole
            // value with its own type code.
            bodyReaders[(int)GpType.Hashtable] = (ref ReadContext16 c, out object r, out string e, int d) => ReadEntries(ref c, new Hashtable(), Read, Read, out r, out e, d);
            bodyReaders[(int)GpType.ByteArray] = ReadByteArray;
            bodyReaders[(int)GpType.IntegerArray] = ReadIntegerArray;
            // String and object arrays have a 2-byte count, unlike typed arrays. The element
            // GpType passed here sets the minimum size per element in CheckCount.
            bodyReaders[(int)GpType.StringArray] = (ref ReadContext16 c, out object r, out string e, int d) => ReadElements(ref c, c.Reader.ReadInt16(), TypesTable.TypeOfString, GpType.String, ReadString, out r, out e, d);
            bodyReaders[(int)GpType.ObjectArray] = (ref ReadContext16 c, out object r, out string e, int d) => ReadElements(ref c, c.Reader.ReadInt16(), TypesTable.TypeOfObject, GpType.Unknown, Read, out r, out e, d);
            bodyReaders[(int)GpType.EventData] = ReadEventData;
            bodyReaders[(int)GpType.OperationRequest] = ReadOperationRequest;
            bodyReaders[(int)GpType.OperationResponse] = ReadOperationResponse;
            bodyReaders[(int)GpType.DisconnectMessage] = ReadDisconnectMessage;
        }

        /// <summary>
        /// Reads the body of a value of type gpType: Unknown reads a whole value, OperationRequest,
        /// OperationResponse, EventData and DisconnectMessage read message bodies. A request read
        /// here gets the limits of the context's InboundController, and on failure
        /// <see cref="ReadContext16.ErrorCode"/> holds the reader's code.
        /// </summary>
        public static bool TryRead(ref ReadContext16 context, GpType gpType, out object result, out string errorMsg)
        {
            bool ok;
            try
            {
                // Depth 0 marks a top-level read. ReadOperationRequest applies InboundController
                // limits only at that depth.
                ok = bodyReaders[(int)gpType](ref context, out result, out errorMsg, 0);
            }
            catch (EndOfStreamException)
            {
                result = null;
                // The position shows how far reading got before the data ran out.
                errorMsg = string.Format("Not enough data to read {0}: position={1}", gpType == GpType.Unknown ? "value" : gpType.ToString(), context.Reader.Position);
                ok = false;
            }

            // Every failed request read is reduced to one generic code, so callers can tell a
            // limit violation apart from malformed data.
            if (!ok && gpType == GpType.OperationRequest && context.ErrorCode != PhotonErrorCodes.OperationParameterMaxElementsExceeded)
            {
                context.ErrorCode = PhotonErrorCodes.FailedToReadOperationRequestFromPeer;
            }

            return ok;
        }

        private static bool Read(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            // The body reader comes back from ReadType, so composed types such as arrays of
            // dictionaries are read with a reader built for exactly that descriptor.
            if (!ReadType(ref context, out _, out _, out var readBody, out errorMsg, depth))
            {
                result = null;
                return false;
            }

            // The body counts one step deeper than its type, so a value costs two depth steps.
            return readBody(ref context, out result, out errorMsg, depth + 1);
        }

        /// <summary>
        /// Reads a type: its code, its CLR type and the reader of its bodies.
        /// </summary>
        private static bool ReadType(ref ReadContext16 context, out GpType gpType, out Type type, out ReadDelegate readBody, out string errorMsg, int depth)
        {
            gpType = GpType.Unknown;
            type = null;
            readBody = null;
            // Depth is checked before the code byte is consumed, so a descriptor nested too deep
            // is refused at once.
            if (depth > MaxDepth)
            {
                errorMsg = string.Format("Data depth is more than {0}", MaxDepth);
                return false;
            }

            gpType = (GpType)context.Reader.ReadByte();
            errorMsg = string.Empty;
            switch (gpType)
            {
                case GpType.Array:
                    // For example, the codes Array then IntegerArray give int[] as element type,
                    // so the result type is int[][]. Its body is a 4-byte count followed by that
                    // many int-array bodies.
                    if (!ReadType(ref context, out var elementGpType, out var elementType, out var readElement, out errorMsg, depth + 1))
                    {
                        return false;
                    }

                    type = elementType.MakeArrayType();
                    readBody = ArrayReader(elementType, elementGpType, readElement);
                    return true;
                // Both descriptors are read in order: the key type, then the value type. The ||
                // stops at the first failure, so a bad key type leaves the value type unread.
                case GpType.Dictionary:
                    if (!ReadType(ref context, out _, out var keyType, out var readKey, out errorMsg, depth + 1)
                        || !ReadType(ref context, out _, out var valueType, out var readValue, out errorMsg, depth + 1))
                    {
                        return false;
                    }

                    // Closes the dictionary type over the key and value types. An Unknown key or
                    // value type becomes object here.
                    type = TypesTable.TypeOfDictionary.MakeGenericType(keyType, valueType);
                    readBody = DictionaryReader(type, readKey, readValue);
                    return true;
                case GpType.Custom:
                    var code = context.Reader.ReadByte();
                    // A private cache in the context is asked before the global one. An
                    // unregistered code is accepted only when raw custom values are allowed.
                    if (!CustomTypeCache.Instance.TryGetCustomTypeInfo(code, context.PrivateCustomTypeCache, out var customTypeInfo) && !Protocol.AllowRawCustomValues)
                    {
                        errorMsg = string.Format("Failed to find custom type for code {0}", code);
                        return false;
                    }

                    // Without registration the value is kept as a RawCustomValue holding the code
                    // and the bytes.
                    type = customTypeInfo?.Type ?? TypesTable.TypeOfRawCustomValue;
                    readBody = CustomReader(code, customTypeInfo);
                    return true;
                // Null shares object as its CLR type, so a Null element type produces object
                // arrays and dictionaries.
                case GpType.Unknown:
                case GpType.Null:
                    type = TypesTable.TypeOfObject;
                    break;
                case GpType.IntegerArray:
                    type = TypesTable.TypeOfInt32Array;
                    break;
                case GpType.DisconnectMessage:
                    type = TypesTable.TypeOfDisconnectMessage;
                    break;
                default:
                    // The converter maps the code to a CLR type. A null result makes the code
                    // unknown below.
                    type = GpBinaryByteTypeConverter.GetClrArrayType(gpType);
                    break;
            }

            // A code must have both a CLR type and a body reader. Otherwise it is rejected even if
            // one of the two exists.
            readBody = bodyReaders[(int)gpType];
            if (type == null || readBody == null)
            {
                // Position - 1 points back at the type byte just read.
                errorMsg = string.Format("Unknown GpType {0} at position:{1}", gpType, context.Reader.Position - 1);
                return false;
            }

            return true;
        }

        #region Bodies

        private static bool Done(object value, out object result, out string errorMsg)
        {
            result = value;
            errorMsg = string.Empty;
            return true;
        }

        private static ReadDelegate ArrayReader(Type elementType, GpType elementGpType, ReadDelegate readElement)
        {
            // Typed arrays have a 4-byte count. Their elements carry no type code of their own,
            // because the element type was read once in the descriptor.
            return (ref ReadContext16 c, out object r, out string e, int d) => ReadElements(ref c, c.Reader.ReadInt32(), elementType, elementGpType, readElement, out r, out e, d);
        }

        private static ReadDelegate DictionaryReader(Type dictionaryType, ReadDelegate readKey, ReadDelegate readValue)
        {
            // Each body read creates a new dictionary instance of the closed generic type, so keys
            // and values arrive already typed.
            return (ref ReadContext16 c, out object r, out string e, int d) => ReadEntries(ref c, (IDictionary)Activator.CreateInstance(dictionaryType), readKey, readValue, out r, out e, d);
        }

        private static ReadDelegate CustomReader(byte code, CustomTypeInfo customTypeInfo)
        {
            return (ref ReadContext16 c, out object r, out string e, int d) =>
            {
                // A 4-byte length, then exactly that many bytes. Only those bytes are handed to
                // the deserialize function.
                var data = c.Reader.ReadBytes(c.Reader.ReadInt32());
                return Done(customTypeInfo != null ? customTypeInfo.DeserializeFunction(data) : new RawCustomValue(code, data), out r, out e);
            };
        }

        private static bool ReadString(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            // The 2-byte length counts encoded bytes, but the element limit below is compared
            // against the decoded character count.
            var value = Protocol.IncomingDataEncoding.GetString(context.Reader.ReadBytes(context.Reader.ReadInt16()));
            result = value;
            return CheckLimit(ref context, value.Length, "String", out errorMsg);
        }

        private static bool ReadByteArray(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            var length = context.Reader.ReadInt32();
            result = null;
            // The element limit is checked before any bytes are taken, so an oversized array is
            // refused without allocating it.
            if (!CheckLimit(ref context, length, "byte array", out errorMsg))
            {
                return false;
            }

            result = context.Reader.ReadBytes(length);
            return true;
        }

        private static bool ReadIntegerArray(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            var count = context.Reader.ReadInt32();
            result = null;
            // Before allocation, count times the converter's size for Integer must fit in the
            // remaining bytes. A count claiming more ints than the buffer can hold is refused
            // here.
            if (!CheckCount(ref context, count, GpType.Integer, "int array", out errorMsg))
            {
                return false;
            }

            var array = new int[count];
            for (var i = 0; i < count; i++)
            {
                array[i] = context.Reader.ReadInt32();
            }

            result = array;
            return true;
        }

        /// <summary>
        /// The elements of string, object and typed arrays.
        /// </summary>
        private static bool ReadElements(ref ReadContext16 context, int count, Type elementType, GpType elementGpType, ReadDelegate readElement, out object result, out string errorMsg, int depth)
        {
            result = null;
            if (!CheckCount(ref context, count, elementGpType, "array", out errorMsg))
            {
                return false;
            }

            // Only the outermost collection of a parameter records per-element sizes. The flag is
            // switched off here so nested collections do not overwrite those entries.
            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            var array = Array.CreateInstance(elementType, count);
            for (var i = 0; i < count; i++)
            {
                var start = context.Reader.Position;
                if (!readElement(ref context, out var element, out errorMsg, depth + 1))
                {
                    return false;
                }

                array.SetValue(element, i);
                if (collectSubTypesMetaData)
                {
                    // Keyed by element index. The pair holds a key size of 0, since arrays have no
                    // keys, and the bytes this element took.
                    context.ParamMetaData.SubtypeMetaData[i] = new KeyValuePair<int, int>(0, context.Reader.Position - start);
                }
            }

            result = array;
            return true;
        }

        /// <summary>
        /// The entries of hashtables and dictionaries.
        /// </summary>
        private static bool ReadEntries(ref ReadContext16 context, IDictionary dictionary, ReadDelegate readKey, ReadDelegate readValue, out object result, out string errorMsg, int depth)
        {
            result = null;
            // Hashtables and dictionaries both have a 2-byte count. Each entry is assumed to take
            // at least the size given for Unknown.
            var count = context.Reader.ReadInt16();
            if (!CheckCount(ref context, count, GpType.Unknown, "dictionary", out errorMsg))
            {
                return false;
            }

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            for (var i = 0; i < count; i++)
            {
                var start = context.Reader.Position;
                if (!readKey(ref context, out var key, out errorMsg, depth + 1))
                {
                    return false;
                }

                // A null key is refused, since both Hashtable and Dictionary throw on a null key.
                if (key == null)
                {
                    errorMsg = "Key for dictionary can not be null";
                    return false;
                }

                // Splits the entry's bytes into key size and value size for the metadata.
                var middle = context.Reader.Position;
                if (!readValue(ref context, out var value, out errorMsg, depth + 1))
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", key, errorMsg);
                    return false;
                }

                // The indexer is used, so a repeated key replaces the earlier value instead of
                // throwing.
                dictionary[key] = value;
                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData[key] = new KeyValuePair<int, int>(middle - start, context.Reader.Position - middle);
                }
            }

            result = dictionary;
            return true;
        }

        private static bool ReadEventData(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            // result is set before the parameters are read, so a failed read still hands back the
            // object without its parameters.
            var eventData = new EventData(context.Reader.ReadByte());
            result = eventData;
            if (!ReadParameters(ref context, out var parameters, out errorMsg, depth))
            {
                return false;
            }

            eventData.Parameters = parameters;
            return true;
        }

        /// <summary>
        /// A request read as a message (depth 0) gets the limits of the InboundController and the
        /// request's metadata.
        /// </summary>
        private static bool ReadOperationRequest(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            var operationRequest = new OperationRequest(context.Reader.ReadByte());
            result = operationRequest;
            // Only a top-level request passes its operation code to enable limits. A request
            // nested inside a value passes -1 and is read without them.
            if (!ReadParameters(ref context, out var parameters, out errorMsg, depth, depth == 0 ? operationRequest.OperationCode : -1))
            {
                return false;
            }

            operationRequest.Parameters = parameters;
            if (depth == 0)
            {
                // MetaData was filled during ReadParameters, including RequestDataSize.
                operationRequest.RequestMetaData = context.MetaData;
            }

            return true;
        }

        private static bool ReadOperationResponse(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            // The initializer runs after the constructor argument, so the operation code byte is
            // read before the 2-byte return code, matching the writer.
            var operationResponse = new OperationResponse(context.Reader.ReadByte()) { ReturnCode = context.Reader.ReadInt16() };
            result = operationResponse;
            // If the debug message fails, the parameters are not read.
            if (!ReadMessageText(ref context, out var debugMessage, out errorMsg, depth)
                || !ReadParameters(ref context, out var parameters, out errorMsg, depth))
            {
                return false;
            }

            operationResponse.DebugMessage = debugMessage;
            operationResponse.Parameters = parameters;
            return true;
        }

        private static bool ReadDisconnectMessage(ref ReadContext16 context, out object result, out string errorMsg, int depth)
        {
            // A disconnect message starts with a 2-byte code rather than a 1-byte one.
            var disconnectMessage = new DisconnectMessage { Code = context.Reader.ReadInt16() };
            result = disconnectMessage;
            if (!ReadMessageText(ref context, out var message, out errorMsg, depth)
                || !ReadParameters(ref context, out var parameters, out errorMsg, depth))
            {
                return false;
            }

            disconnectMessage.Message = message;
            disconnectMessage.Parameters = parameters;
            return true;
        }

        private static bool ReadMessageText(ref ReadContext16 context, out string text, out string errorMsg, int depth)
        {
            // The text is a whole value: Null gives null, String gives the text. Anything else,
            // for example an Integer value, is refused with an error naming its CLR type.
            var ok = Read(ref context, out var value, out errorMsg, depth + 1);
            text = value as string;
            if (ok && value != null && text == null)
            {
                errorMsg = string.Format("Unknown debug message type:{0}", value.GetType());
                return false;
            }

            return ok;
        }

        /// <summary>
        /// Reads the parameter count and the parameters. With an operation code the InboundController
        /// limits of its parameters apply.
        /// </summary>
        private static bool ReadParameters(ref ReadContext16 context, out Dictionary<byte, object> parameters, out string errorMsg, int depth, int limitsOpCode = -1)
        {
            parameters = null;
            var count = context.Reader.ReadInt16();
            // The parameter count is checked against the remaining bytes only, never against the
            // element limit.
            if (!CheckLength(ref context, count, GpType.Unknown, "parameters", out errorMsg))
            {
                return false;
            }

            if (limitsOpCode >= 0)
            {
                // The bytes left after the count, which is the size of the parameter section
                // because message bodies run to the end of data.
                context.MetaData.RequestDataSize = context.Reader.Remaining;
            }

            parameters = new Dictionary<byte, object>(count);
            for (var i = 0; i < count; i++)
            {
                var paramCode = context.Reader.ReadByte();
                if (limitsOpCode >= 0)
                {
                    // This is called before the value is read, so any limits and metadata it
                    // places on the context apply to this parameter's value.
                    context.InboundController.SetupParamMetaData(ref context, (byte)limitsOpCode, paramCode);
                }

                var start = context.Reader.Position;
                if (!Read(ref context, out var value, out errorMsg, depth + 1))
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", paramCode, errorMsg);
                    return false;
                }

                // A repeated parameter code replaces the earlier value.
                parameters[paramCode] = value;
                if (limitsOpCode < 0)
                {
                    continue;
                }

                // The size includes the value's type code. For example, a parameter taking 300
                // bytes against a ParameterMaxSize of 256 exceeds the limit.
                var parameterSize = context.Reader.Position - start;
                if (parameterSize > context.ParameterMaxSize)
                {
                    errorMsg = string.Format("Max Size For Parameter Exceeded. size_{0}, parameter_{1}, limit_{2}", parameterSize, paramCode, context.ParameterMaxSize);
                    context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                    // In log-only mode reading continues. The error code stays set and the message
                    // is kept on the context.
                    if (!context.InboundController.OnlyLogLimitsViolations)
                    {
                        return false;
                    }

                    context.ErrorMessage = errorMsg;
                }

                // The size is recorded, and the metadata is detached so the next parameter cannot
                // write into it.
                if (context.ParamMetaData != null)
                {
                    context.ParamMetaData.DataSize = parameterSize;
                    context.ParamMetaData = null;
                }

                // Resets collection so the setting of one parameter does not carry into the next.
                context.CollectSubTypesMetaData = false;
            }

            errorMsg = string.Empty;
            return true;
        }

        #endregion

        #region Limits

        /// <summary>
        /// Refuses a count that the remaining data cannot hold, each element taking at least the
        /// size of its code, and applies the element count limit of the parameter.
        /// </summary>
        private static bool CheckCount(ref ReadContext16 context, int count, GpType elementGpType, string name, out string errorMsg)
        {
            return CheckLength(ref context, count, elementGpType, name, out errorMsg) && CheckLimit(ref context, count, name, out errorMsg);
        }

        private static bool CheckLength(ref ReadContext16 context, int count, GpType elementGpType, string name, out string errorMsg)
        {
            // Negative counts, such as a 2-byte 0xFFFF read as -1, are refused. The long product
            // cannot overflow even for a 4-byte count near int.MaxValue.
            if (count < 0 || (long)count * GpBinaryByteTypeConverter.GetGpTypeSize(elementGpType) > context.Reader.Remaining)
            {
                errorMsg = string.Format("Invalid length of {0}: length={1}, bytes in buffer={2}", name, count, context.Reader.Remaining);
                return false;
            }

            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// The element count limit applies to the first collection or string read in a parameter.
        /// </summary>
        private static bool CheckLimit(ref ReadContext16 context, int count, string name, out string errorMsg)
        {
            var limit = context.ParameterMaxElementsCount;
            // The limit is used up by the first check. For example, with a limit of 10, a 20-entry
            // hashtable is refused, but a 20-character string inside a 5-element array passes
            // because the array already took the limit.
            context.ParameterMaxElementsCount = int.MaxValue;
            errorMsg = string.Empty;
            if (count <= limit)
            {
                return true;
            }

            // The code is set even in log-only mode, so TryParseOperationRequest can report the
            // violation after a successful read.
            context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
            errorMsg = string.Format("Too many elements in {0} {1}, limit_{2}", name, count, limit);
            if (!context.InboundController.OnlyLogLimitsViolations)
            {
                return false;
            }

            context.ErrorMessage = errorMsg;
            return true;
        }

        #endregion
    }
}
