/*
 * Decodes the V18 GpBinary wire format into CLR values. Every value starts with a one-byte type
 * code that indexes a 256-slot table of read delegates, and containers call back into Read for
 * each element. All readers share one ReadContext passed by ref: they advance its offset, take a
 * one-shot element limit from it, switch off per-element size metadata after the outermost
 * collection, and carry a custom type id from a dictionary header to that dictionary's values.
 * Operation requests, responses, events and disconnect messages are parsed as fixed headers
 * followed by byte-keyed parameters, with each parameter value read through Read.
 */
using ExitGames.Logging;
using Photon.SocketServer.Rpc.Protocols.GpBinary;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryV18
{
    using Photon.SocketServer.Rpc.ValueTypes;

    /// <summary>
    /// Holds no per-read state of its own. Only the two lookup tables are static; everything that
    /// changes during a read lives in the ReadContext the caller passes by ref.
    /// </summary>
    public static class GpBinaryByteReaderV18
    {
        /// <summary>
        /// Debug messages are only written when debug logging is enabled, but the same error
        /// strings are always returned to the caller through errorMsg.
        /// </summary>
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Indexed by the raw type byte. A null slot means the code is unknown, and Read fails on
        /// it. The table is filled once in the static constructor and never changed afterwards.
        /// </summary>
        private static readonly ReadDelegate[] readDelegates;
        /// <summary>
        /// Bit masks for the last, partly filled byte of a packed bool[], lowest bit first; only
        /// TryReadBooleanArray uses them.
        /// </summary>
        private static readonly byte[] boolMasks = new byte[] { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };
        /// <summary>
        /// CLR type for each type code, used only to build dictionary and nested array types. Codes
        /// that are never filled in stay null and are rejected wherever a type is required: Null,
        /// the zero shortcuts, the small int forms, Dictionary, ObjectArray, Custom and the slim
        /// custom range.
        /// </summary>
        private static readonly Type[] ClrTypes = new Type[256];

        /// <summary>
        /// Shared reader signature. Each reader advances context.offset past what it consumes, sets
        /// result and errorMsg, and returns false on failure. depth is passed on so nested reads
        /// can be bounded.
        /// </summary>
        private delegate bool ReadDelegate(ref ReadContext context, out object result, out string errorMsg, int depth);

        /// <summary>
        /// Builds both tables before any read. Codes that carry their value inside the type byte
        /// itself return a constant without touching the offset.
        /// </summary>
        static GpBinaryByteReaderV18()
        {
            readDelegates = new ReadDelegate[256];
            // Null has no payload; the returned null is rejected later if it appears as a
            // hashtable or dictionary key.
            readDelegates[(int)GpTypeV18.Null] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                errorMsg = string.Empty;
                result = null;
                return true;
            };
            // Boolean is the only bool form with a payload; BooleanFalse and BooleanTrue below
            // carry their value in the type code itself.
            readDelegates[(int)GpTypeV18.Boolean] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                if (!LittleEndianReader.TryReadBoolean(context.data, ref context.offset, out result))
                {
                    errorMsg = string.Format("Not enough data to read {0}", "Boolean");
                    return false;
                }
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.BooleanFalse] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = false;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.BooleanTrue] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = true;
                errorMsg = string.Empty;
                return true;
            };
            // Byte, Short, Float and Double hand their payload to LittleEndianReader; on short
            // data only the type name is added to the error message.
            readDelegates[(int)GpTypeV18.Byte] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out result))
                {
                    errorMsg = string.Format("Not enough data to read {0}", "Byte");
                    return false;
                }
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.Short] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                if (!LittleEndianReader.TryReadInt16(context.data, ref context.offset, out result))
                {
                    errorMsg = string.Format("Not enough data to read {0}", "Short");
                    return false;
                }
                errorMsg = string.Empty;
                return true;
            };
            // The zero codes are one-byte encodings of zero for each width. The boxed type matches
            // the width (short, int, long, float, double, byte), so a caller that unboxes to the
            // exact type succeeds.
            readDelegates[(int)GpTypeV18.ShortZero] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = (short)0;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.IntZero] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = 0;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.LongZero] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = (long)0;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.FloatZero] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = (float)0;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.DoubleZero] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = (double)0;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.ByteZero] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                result = (byte)0;
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.Float] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                if (!LittleEndianReader.TryReadSingle(context.data, ref context.offset, out result))
                {
                    errorMsg = string.Format("Not enough data to read {0}", "Float");
                    return false;
                }
                errorMsg = string.Empty;
                return true;
            };
            readDelegates[(int)GpTypeV18.Double] = (ref ReadContext context, out object result, out string errorMsg, int depth) =>
            {
                if (!LittleEndianReader.TryReadDouble(context.data, ref context.offset, out result))
                {
                    errorMsg = string.Format("Not enough data to read {0}", "Double");
                    return false;
                }
                errorMsg = string.Empty;
                return true;
            };
            // Variable-length and composite codes map to the named methods below. TryReadInt1 and
            // TryReadInt2 also have int-returning overloads; the method group conversion picks the
            // object-returning one, which matches ReadDelegate.
            readDelegates[(int)GpTypeV18.String] = ReadString;
            readDelegates[(int)GpTypeV18.Hashtable] = ReadHashTable;
            readDelegates[(int)GpTypeV18.Dictionary] = ReadDictionary;
            readDelegates[(int)GpTypeV18.Custom] = ReadCustomType;
            // Int1 and Int2 carry a one- or two-byte magnitude. The underscore variants negate it,
            // and the L variants box the result as long instead of int.
            readDelegates[(int)GpTypeV18.Int1] = TryReadInt1;
            readDelegates[(int)GpTypeV18.Int2] = TryReadInt2;
            readDelegates[(int)GpTypeV18.Int1_] = TryReadInt1_;
            readDelegates[(int)GpTypeV18.Int2_] = TryReadInt2_;
            readDelegates[(int)GpTypeV18.L1] = TryReadL1;
            readDelegates[(int)GpTypeV18.L2] = TryReadL2;
            readDelegates[(int)GpTypeV18.L1_] = TryReadL1_;
            readDelegates[(int)GpTypeV18.L2_] = TryReadL2_;
            // The compressed codes are zig-zag varints, so small negative and positive numbers
            // both take few bytes.
            readDelegates[(int)GpTypeV18.CompressedInt] = TryReadCompressedInt32;
            readDelegates[(int)GpTypeV18.CompressedLong] = TryReadCompressedInt64;

            // Typed arrays put one count in front of all elements, and no per-element type byte
            // follows.
            readDelegates[(int)GpTypeV18.BooleanArray] = TryReadBooleanArray;
            readDelegates[(int)GpTypeV18.ByteArray] = ReadByteArray;
            readDelegates[(int)GpTypeV18.ShortArray] = TryReadInt16Array;
            readDelegates[(int)GpTypeV18.DoubleArray] = TryReadDoubleArray;
            readDelegates[(int)GpTypeV18.FloatArray] = TryReadSingleArray;
            readDelegates[(int)GpTypeV18.StringArray] = TryReadStringArray;
            // ObjectArray and Array are the exceptions: each of their elements carries its own
            // type byte and goes through Read.
            readDelegates[(int)GpTypeV18.ObjectArray] = ReadObjectArray;
            readDelegates[(int)GpTypeV18.HashtableArray] = TryReadHashtableArray;
            readDelegates[(int)GpTypeV18.DictionaryArray] = TryReadDictionaryArray;
            readDelegates[(int)GpTypeV18.CustomTypeArray] = ReadCustomTypeArray;
            readDelegates[(int)GpTypeV18.CompressedIntArray] = TryReadCompressedInt32Array;
            readDelegates[(int)GpTypeV18.CompressedLongArray] = TryReadCompressedInt64Array;
            // Array marks a jagged array whose elements are themselves complete typed array
            // values.
            readDelegates[(int)GpTypeV18.Array] = TryReadArrayInArray;

            // Every code in the slim range maps to a custom type whose id is the code minus
            // SlimCustomFirstTypeCode, so no separate id byte follows the type code.
            for (int i = ByteReaderConstV18.SlimCustomFirstTypeCode; i < ByteReaderConstV18.SlimCustomLimitTypeCode; ++i)
            {
                readDelegates[i] = ReadSlimCustomType;
            }

            // CompressedInt stands for int, CompressedLong for long and Short for short. A
            // dictionary typed with one of these codes therefore stores that CLR type and reads
            // its values through the matching delegate above.
            ClrTypes[(int)GpTypeV18.Boolean] = TypesTable.TypeOfBool;
            ClrTypes[(int)GpTypeV18.Byte] = TypesTable.TypeOfByte;
            ClrTypes[(int)GpTypeV18.Double] = TypesTable.TypeOfDouble;
            ClrTypes[(int)GpTypeV18.Float] = TypesTable.TypeOfFloat;
            ClrTypes[(int)GpTypeV18.CompressedInt] = TypesTable.TypeOfInt;
            ClrTypes[(int)GpTypeV18.CompressedLong] = TypesTable.TypeOfLong;
            ClrTypes[(int)GpTypeV18.Short] = TypesTable.TypeOfShort;
            ClrTypes[(int)GpTypeV18.String] = TypesTable.TypeOfString;
            ClrTypes[(int)GpTypeV18.Hashtable] = TypesTable.TypeOfHashtable;

            // Only array codes with a fixed CLR element type are listed; ObjectArray,
            // HashtableArray, DictionaryArray, CustomTypeArray and Array are resolved separately
            // in the dictionary header code.
            ClrTypes[(int)GpTypeV18.ByteArray] = TypesTable.TypeOfByteArray;
            ClrTypes[(int)GpTypeV18.ShortArray] = TypesTable.TypeOfShortArray;
            ClrTypes[(int)GpTypeV18.CompressedIntArray] = TypesTable.TypeOfInt32Array;
            ClrTypes[(int)GpTypeV18.CompressedLongArray] = TypesTable.TypeOfInt64Array;
            ClrTypes[(int)GpTypeV18.BooleanArray] = TypesTable.TypeOfBoolArray;
            ClrTypes[(int)GpTypeV18.DoubleArray] = TypesTable.TypeOfDoubleArray;
            ClrTypes[(int)GpTypeV18.FloatArray] = TypesTable.TypeOfFloatArray;
            ClrTypes[(int)GpTypeV18.StringArray] = TypesTable.TypeOfStringArray;
        }

        /// <summary>
        /// Entry point for a value that starts with its type byte. It rejects a depth at or past
        /// MaxDepthLimit, then consumes the type byte and dispatches. The element reader receives
        /// depth + 2 (one step here, one in the private overload), so the limit counts these steps
        /// rather than container levels.
        /// </summary>
        public static bool Read(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            if (depth >= ByteReaderConstV18.MaxDepthLimit)
            {
                result = null;
                errorMsg = string.Format("Data depth is more than {0}", ByteReaderConstV18.MaxDepthLimit);
                return false;
            }
            // An empty remainder fails here before any byte is consumed, so the offset is left
            // unchanged.
            if (context.offset >= context.data.Length)
            {
                errorMsg = string.Format("Invalid offset for data specified: offset={0}, length={1}", context.offset, context.data.Length);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }
            // The type byte is consumed before dispatch; ReadSlimCustomType relies on finding it
            // at offset - 1.
            var protocolType = (GpTypeV18)context.data[context.offset++];

            return Read(ref context, protocolType, out result, out errorMsg, depth + 1);
        }

        /// <summary>
        /// Dispatches on a type code that has already been consumed; callers that know the type
        /// from elsewhere can skip the type byte this way.
        /// </summary>
        private static bool Read(ref ReadContext context, GpTypeV18 protocolType, out object result, out string errorMsg, int depth)
        {
            // Any byte value is a valid index because the table has 256 slots; only codes without
            // a delegate fail.
            var func = readDelegates[(int) protocolType];
            if (func != null)
            {
                return func(ref context, out result, out errorMsg, depth + 1);
            }
            // The reported position is the offset just after the unknown type byte.
            errorMsg = string.Format("Unknown GpType {0} at position:{1}", protocolType, context.offset);
            if (log.IsDebugEnabled)
            {
                log.Debug(errorMsg);
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Returns null for every code that has no ClrTypes entry, and callers treat that as a type
        /// error.
        /// </summary>
        private static Type GetClrElementType(GpTypeV18 gpType)
        {
            return ClrTypes[(int)gpType];
        }

        #region Read by Type

        /// <summary>
        /// Reads a byte[] given as a compressed length followed by that many raw bytes. The length
        /// is checked against the element limit before the bytes are copied out.
        /// </summary>
        private static bool ReadByteArray(ref ReadContext context, out object byteArray, out string errorMsg, int depth = 0)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                byteArray = null;
                return false;
            }

            // The limit is one-shot. It is taken and then reset to int.MaxValue before any check,
            // so only the first sized value read after it was set is limited; values nested inside
            // it see int.MaxValue.
            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            // Over the limit, ErrorCode is always set. With OnlyLogLimitsViolations the message
            // goes to context.ErrorMessage and reading goes on; otherwise the method returns false
            // at once.
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                byteArray = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }
            // On success byteArray is replaced, so the null assigned in the limit branch does not
            // survive.
            if (!LittleEndianReader.TryReadByteArray(context.data, ref context.offset, (int)nElems, out byteArray))
            {
                errorMsg = string.Format("Invalid length of byte[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Full custom form: the Custom type code is followed by a one-byte custom id, a compressed
        /// length and that many payload bytes.
        /// </summary>
        private static bool ReadCustomType(ref ReadContext context, out object result, out string errorMsg, int depth = 0)
        {
            byte typeCode;
            if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out typeCode))
            {
                errorMsg = "Failed to read custom type code.";
                result = null;
                return false;
            }
            return ReadCustomType(ref context, out result, typeCode, out errorMsg);
        }

        /// <summary>
        /// Reads dictionary values whose custom id was given once in the dictionary header.
        /// ReadDictionaryType stores that id in context.CustomTypeId, so no id byte comes before
        /// each value.
        /// </summary>
        private static bool ReadCustomTypeWithInfInContext(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            return ReadCustomType(ref context, out result, context.CustomTypeId, out errorMsg);
        }

        /// <summary>
        /// Recovers the custom id from the type byte that Read has just consumed: a type byte of
        /// SlimCustomFirstTypeCode + 3 yields id 3. It only works when called through Read, because
        /// it looks one byte behind the current offset.
        /// </summary>
        private static bool ReadSlimCustomType(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            var typeCode = (byte)(context.data[context.offset - 1] - ByteReaderConstV18.SlimCustomFirstTypeCode);
            return ReadCustomType(ref context, out result, typeCode, out errorMsg);
        }

        /// <summary>
        /// Looks up the id in the global cache together with the context's private cache. An
        /// unknown id fails unless Protocol.AllowRawCustomValues is set; in that case typeInfo
        /// stays null and the payload is kept as a RawCustomValue.
        /// </summary>
        private static bool ReadCustomType(ref ReadContext context, out object result, byte typeCode, out string errorMsg)
        {
            CustomTypeInfo typeInfo;
            if (!CustomTypeCache.Instance.TryGetCustomTypeInfo(typeCode, context.PrivateCustomTypeCache, out typeInfo))
            {
                if (!Protocol.AllowRawCustomValues)
                {
                    errorMsg = string.Format("Failed to find custom type for code {0}", typeCode);
                    if (log.IsDebugEnabled)
                    {
                        log.Debug(errorMsg);
                    }
                    result = null;
                    return false;
                }
            }

            // The length prefix and the payload are read even for an unknown type, so the offset
            // always ends up after the whole value.
            uint dataLength;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out dataLength))
            {
                errorMsg = "Invalid length of data";
                result = null;
                return false;
            }

            byte[] typeData;
            if (!LittleEndianReader.TryReadByteArray(context.data, ref context.offset, (int)dataLength, out typeData))
            {
                errorMsg = string.Format("Invalid length of custom type: length={0}, bytes in buffer={1}", dataLength, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }
            // DeserializeFunction receives only this value's payload bytes, not the surrounding
            // buffer.
            result = typeInfo != null ? typeInfo.DeserializeFunction(typeData) : new RawCustomValue(typeCode, typeData);
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Boxing overload with ReadDelegate's shape, so an event can be read wherever an object
        /// result is expected.
        /// </summary>
        public static bool ReadEventData(ref ReadContext context, out object result, out string errorMsg, int depth = 0)
        {
            EventData eventData;
            var returnValue = ReadEventData(ref context, out eventData, out errorMsg, depth);
            result = eventData;
            return returnValue;
        }

        /// <summary>
        /// Event layout: event code byte, parameter count byte, then that many pairs of a parameter
        /// code byte and a typed value read through Read.
        /// </summary>
        public static bool ReadEventData(ref ReadContext context, out EventData result, out string errorMsg, int depth = 0)
        {
            // Written as offset > Length - 2 so that both header bytes must exist. With Length 10,
            // offset 8 passes and offset 9 fails.
            if (context.offset > context.data.Length - 2)
            {
                errorMsg = string.Format("Not enough data to read {0}", "EventData");
                result = null;
                return false;
            }

            byte eventCode = context.data[context.offset];
            byte nParams = context.data[context.offset + 1];
            context.offset += 2;
            // nParams is a byte, so an event has at most 255 parameters; a repeated parameter code
            // overwrites the earlier value.
            Dictionary<byte, object> parameters = new Dictionary<byte, object>(nParams);

            object paramValue;
            for (short i = 0; i < nParams; ++i)
            {
                byte paramCode;
                if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out paramCode))
                {
                    errorMsg = "Failed to read parameter code";
                    // On failure the partly filled EventData is still returned through result,
                    // holding the parameters read before the error.
                    result = new EventData { Code = eventCode, Parameters = parameters };
                    return false;
                }
                if (Read(ref context, out paramValue, out errorMsg, depth + 1))
                {
                    parameters[paramCode] = paramValue;
                }
                else
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", paramCode, errorMsg);
                    result = new EventData { Code = eventCode, Parameters = parameters };
                    return false;
                }
            }
            errorMsg = string.Empty;
            result = new EventData { Code = eventCode, Parameters = parameters };
            return true;
        }

        /// <summary>
        /// Hashtable layout: compressed count, then that many pairs of a typed key and a typed
        /// value. Both go through Read, so keys and values may mix types.
        /// </summary>
        private static bool ReadHashTable(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Invalid length of data";
                result = null;
                return false;
            }
            // Each entry needs at least two bytes, a type byte for the key and one for the value,
            // so fewer than 2 × count bytes fails early; the + 1 allows one byte of slack. With 7
            // bytes left and count 4 the test is 8 < 8, which passes; with 6 bytes left it fails.
            if (context.data.Length - context.offset + 1 < nElems << 1)
            {
                errorMsg = string.Format("Invalid length Hashtable: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                result = null;
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in Hashtable {0}, limit_{1}", nElems, parameterMaxElementsCount);
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            // Sub-type metadata is only recorded for the outermost collection of a parameter. The
            // flag is taken and cleared here, so nested collections do not write their own
            // entries.
            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            Hashtable hashtable = new Hashtable((int)nElems);
            for (int i = 0; i < nElems; ++i)
            {
                var start = context.offset;
                object key;
                object value;

                if (!Read(ref context, out key, out errorMsg, depth + 1))
                {
                    result = null;
                    return false;
                }
                // A key encoded with the Null type code decodes to null, which a Hashtable cannot
                // hold.
                if (key == null)
                {
                    result = null;
                    errorMsg = "Key for hashtable can not be null";
                    return false;
                }

                var valueStart = context.offset;

                if (!Read(ref context, out value, out errorMsg, depth + 1))
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", key, errorMsg);
                    result = null;
                    return false;
                }

                // Duplicate keys overwrite each other, so the last value wins.
                hashtable[key] = value;

                if (collectSubTypesMetaData)
                {
                    // One entry per key. The first number is the encoded key length including its
                    // type byte, and the second is the encoded value length, both in bytes.
                    context.ParamMetaData.SubtypeMetaData[key] = new KeyValuePair<int, int>(valueStart - start, context.offset - valueStart);
                }
            }
            errorMsg = string.Empty;
            result = hashtable;
            return true;
        }

        /// <summary>
        /// Boxing overload with ReadDelegate's shape.
        /// </summary>
        public static bool ReadOperationRequest(ref ReadContext context, out object operationRequest, out string errorMsg, int depth = 0)
        {
            OperationRequest operationRequestValue;
            var returnValue = ReadOperationRequest(ref context, out operationRequestValue, out errorMsg, depth);
            operationRequest = operationRequestValue;
            return returnValue;
        }

        /// <summary>
        /// Request layout: operation code byte, parameter count byte, then the parameters. Before
        /// each value the inbound controller prepares the limits and ParamMetaData for that
        /// parameter, and after it the bytes consumed are checked against ParameterMaxSize.
        /// </summary>
        public static bool ReadOperationRequest(ref ReadContext context, out OperationRequest operationRequest, out string errorMsg, int depth = 0)
        {
            errorMsg = string.Empty;
            if (context.offset > context.data.Length - 2)
            {
                errorMsg = string.Format("Not enough data to read {0}", "OperationRequest");
                operationRequest = null;
                context.ErrorCode = PhotonErrorCodes.FailedToReadOperationRequestFromPeer;
                return false;
            }
            byte operationCode = context.data[context.offset];
            byte nParams = context.data[context.offset + 1];
            context.offset += 2;
            // RequestDataSize is everything left in the buffer after the two header bytes.
            var messageSize = context.data.Length - context.offset;
            context.MetaData.RequestDataSize = messageSize;
            Dictionary<byte, object> parameters = new Dictionary<byte, object>(nParams);
            // The request is created before the loop. When a value read fails it is returned
            // partly filled, but a failed parameter code read returns null.
            operationRequest = new OperationRequest { OperationCode = operationCode, Parameters = parameters };

            object paramValue;
            for (short i = 0; i < nParams; ++i)
            {
                byte paramCode;
                if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out paramCode))
                {
                    context.ErrorCode = PhotonErrorCodes.FailedToReadOperationRequestFromPeer;
                    errorMsg = "Failed to read parameter code";
                    operationRequest = null;
                    return false;
                }
                // Must run before Read, so that the per-parameter limit and metadata flags are in
                // place when the value readers take them.
                context.InboundController.SetupParamMetaData(ref context, operationCode, paramCode);

                var start = context.offset;
                // depth is passed unchanged, because Read adds to it itself.
                if (Read(ref context, out paramValue, out errorMsg, depth))
                {
                    parameters[paramCode] = paramValue;
                }
                else
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", paramCode, errorMsg);
                    // A limit violation raised inside the value readers keeps its specific error
                    // code instead of the generic read failure.
                    if (context.ErrorCode != PhotonErrorCodes.OperationParameterMaxElementsExceeded)
                    {
                        context.ErrorCode = PhotonErrorCodes.FailedToReadOperationRequestFromPeer;
                    }
                    return false;
                }
                // The size covers the value's type byte and payload, not the parameter code byte.
                var parameterSize = context.offset - start;

                if (parameterSize > context.ParameterMaxSize)
                {
                    // errorMsg is empty after a successful Read, so this append yields only the
                    // size message.
                    errorMsg += string.Format("Max Size For Parameter Exceeded. size_{0}, parameter_{1}, limit_{2}",
                        parameterSize, paramCode, context.ParameterMaxSize);
                    context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                    if (!context.InboundController.OnlyLogLimitsViolations)
                    {
                        return false;
                    }
                    context.ErrorMessage = errorMsg;
                }
                // The metadata belongs to this parameter alone; clearing it keeps the next
                // parameter's value from writing into it.
                if (context.ParamMetaData != null)
                {
                    context.ParamMetaData.DataSize = parameterSize;
                    context.ParamMetaData = null;
                }

            }
            // RequestMetaData is only attached when every parameter has been read.
            operationRequest.RequestMetaData = context.MetaData;
            return true;
        }
        /// <summary>
        /// Boxing overload with ReadDelegate's shape.
        /// </summary>
        public static bool TryReadOperationResponse(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            OperationResponse operationResponse;
            var returnValue = TryReadOperationResponse(ref context, out operationResponse, out errorMsg, depth);
            result = operationResponse;
            return returnValue;
        }

        /// <summary>
        /// Response layout: operation code byte, little-endian Int16 return code, a type byte for
        /// the debug message, the message if there is one, a parameter count byte, then the
        /// parameters.
        /// </summary>
        public static bool TryReadOperationResponse(ref ReadContext context, out OperationResponse result, out string errorMsg, int depth = 0)
        {
            if (context.offset > context.data.Length - 4) // 1 byte op code + 2 bytes return code + 1 byte debug message type code
            {
                result = null;
                errorMsg = "Failed to read operation response header";
                return false;
            }
            byte operationCode = context.data[context.offset];
            short returnCode = LittleEndianReader.ReadInt16(context.data, context.offset + 1);
            OperationResponse operationResponse = new OperationResponse { OperationCode = operationCode, ReturnCode = returnCode };
            result = operationResponse;
            object debugMessage;
            GpTypeV18 debugMessageType = (GpTypeV18)(context.data[context.offset + 3]);
            context.offset += 4;
            // The debug message type is checked here rather than through Read, so only Null or
            // String are accepted.
            if (debugMessageType == GpTypeV18.Null)
            {
                debugMessage = null;
            }
            else if (debugMessageType == GpTypeV18.String)
            {
                // ReadString is called directly because the String type byte was already consumed
                // as part of the header.
                if (!ReadString(ref context, out debugMessage, out errorMsg, 0))
                {
                    result = null;
                    return false;
                }
            }
            else
            {
                result = null;
                errorMsg = string.Format("Unknown debug message type:{0}", debugMessageType);
                return false;
            }
            operationResponse.DebugMessage = (string)debugMessage;

            byte nParams;
            if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out nParams))
            {
                result = null;
                errorMsg = "Failed to read parameters count";
                return false;
            }
            // Unlike requests, response parameters get no limits and no size metadata.
            Dictionary<byte, object> parameters = new Dictionary<byte, object>(nParams);

            object paramValue;
            for (int i = 0; i < nParams; ++i)
            {
                byte paramCode;
                if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out paramCode))
                {
                    result = null;
                    errorMsg = "Failed to read parameter code";
                    return false;
                }
                if (Read(ref context, out paramValue, out errorMsg, depth))
                {
                    parameters[paramCode] = paramValue;
                }
                else
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", paramCode, errorMsg);
                    result = null;
                    return false;
                }
            }
            operationResponse.Parameters = parameters;
            errorMsg = string.Empty;
            return true;
        }
        /// <summary>
        /// Boxing overload with ReadDelegate's shape.
        /// </summary>
        public static bool TryReadDisconnectMessage(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            DisconnectMessage disconnectMessage;
            var returnValue = TryReadDisconnectMessage(ref context, out disconnectMessage, out errorMsg, depth);
            result = disconnectMessage;
            return returnValue;
        }

        /// <summary>
        /// Disconnect layout: Int16 code, a debug message type byte (Null or String), the message,
        /// a parameter count byte, then the parameters — the response layout without the operation
        /// code.
        /// </summary>
        public static bool TryReadDisconnectMessage(ref ReadContext context, out DisconnectMessage result, out string errorMsg, int depth = 0)
        {
            if (context.offset > context.data.Length - 2)
            {
                result = null;
                errorMsg = "Failed to read disconnect message header";
                return false;
            }
            Int16 disconnectCode = LittleEndianReader.ReadInt16(context.data, context.offset);
            DisconnectMessage disconnectMessage = new DisconnectMessage { Code = disconnectCode };
            result = disconnectMessage;
            object debugMessage;
            GpTypeV18 debugMessageType = (GpTypeV18)(context.data[context.offset + 2]);
            // Three header bytes are consumed: two for the code and one for the message type.
            context.offset += 3;
            if (debugMessageType == GpTypeV18.Null)
            {
                debugMessage = null;
            }
            else if (debugMessageType == GpTypeV18.String)
            {
                if (!ReadString(ref context, out debugMessage, out errorMsg, 0))
                {
                    result = null;
                    return false;
                }
            }
            else
            {
                result = null;
                errorMsg = string.Format("Unknown debug message type:{0}", debugMessageType);
                return false;
            }
            disconnectMessage.Message = (string)debugMessage;

            byte nParams;
            if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out nParams))
            {
                result = null;
                errorMsg = "Failed to read parameters count";
                return false;
            }
            Dictionary<byte, object> parameters = new Dictionary<byte, object>(nParams);

            object paramValue;
            for (int i = 0; i < nParams; ++i)
            {
                byte paramCode;
                if (!LittleEndianReader.TryReadByte(context.data, ref context.offset, out paramCode))
                {
                    result = null;
                    errorMsg = "Failed to read parameter code";
                    return false;
                }
                if (Read(ref context, out paramValue, out errorMsg, depth))
                {
                    parameters[paramCode] = paramValue;
                }
                else
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", paramCode, errorMsg);
                    result = null;
                    return false;
                }
            }
            disconnectMessage.Parameters = parameters;
            errorMsg = string.Empty;
            return true;
        }
        #endregion

        #region Read Array by Type

        /// <summary>
        /// Boxing adapter so the string reader fits ReadDelegate.
        /// </summary>
        private static bool ReadString(ref ReadContext context, out object result, out string errorMsg, int depth = 0)
        {
            string stringValue;
            if (!ReadString(ref context, out stringValue, out errorMsg))
            {
                result = null;
                return false;
            }
            result = stringValue;
            return true;
        }

        /// <summary>
        /// String layout: compressed byte length, then that many bytes decoded with
        /// Protocol.IncomingDataEncoding. The offset only moves past the bytes once every check has
        /// passed.
        /// </summary>
        private static bool ReadString(ref ReadContext context, out string result, out string errorMsg)
        {
            uint length;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out length))
            {
                result = null;
                errorMsg = "Invalid length of data";
                return false;
            }
            // A length above int.MaxValue turns negative in this cast and is rejected just below.
            int len = (int)length;

            // Written as offset > Length - len so the test cannot overflow for large lengths.
            if (len < 0 || context.offset > context.data.Length - len)
            {
                errorMsg = string.Format("Invalid length for string: length={0}, bytes in buffer={1}", len, context.data.Length - context.offset);
                result = null;
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            // The byte limit is five times the character limit ((limit << 2) + limit): with a
            // limit of 10, up to 50 bytes pass. The test is skipped at int.MaxValue, where the
            // shift would overflow.
            if (parameterMaxElementsCount != int.MaxValue && len > (parameterMaxElementsCount << 2) + parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many characters in String {0}, limit_{1}", len, (parameterMaxElementsCount << 2) + parameterMaxElementsCount);
                result = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            result = Protocol.IncomingDataEncoding.GetString(context.data, context.offset, len);
            // A second test on the decoded character count, because one character can take several
            // bytes. With a limit of 10, twelve two-byte characters (24 bytes) pass the byte test
            // but fail here.
            if (result.Length > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many characters in String {0}, limit_{1}", result.Length, parameterMaxElementsCount);
                result = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            errorMsg = string.Empty;
            context.offset += len;
            return true;
        }

        /// <summary>
        /// Layout: compressed count, one custom id byte shared by all elements, then that many
        /// length-prefixed payloads. A known id produces an array of the registered type; an
        /// unknown id, when raw values are allowed, produces a RawCustomArray of byte arrays.
        /// </summary>
        private static bool ReadCustomTypeArray(ref ReadContext context, out object result, out string errorMsg, int depth = 0)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read custom type array size";
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }
            // The shared id byte must still be present after the count.
            if (context.offset >= context.data.Length)
            {
                errorMsg = string.Format("Not enough data to read {0}", "CustomType Array");
                result = null;
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                result = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            // With the id consumed, each element needs at least its one-byte length prefix, so at
            // least count bytes must remain.
            byte typeCode = context.data[context.offset++];
            if (context.data.Length - context.offset < nElems)
            {
                errorMsg = string.Format("Invalid length of CustomType Array: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }
            CustomTypeInfo typeInfo;
            if (!CustomTypeCache.Instance.TryGetCustomTypeInfo(typeCode, context.PrivateCustomTypeCache, out typeInfo) && !Protocol.AllowRawCustomValues)
            {
                errorMsg = string.Format("Failed to find custom type for code {0}", typeCode);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;

            }

            // Taken and cleared so that deserialized items which read further data do not record
            // metadata of their own.
            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;

            if (typeInfo != null)
            {
                // The array is created with the registered Type, and SetValue requires each
                // deserialized item to be assignable to it.
                Array array = Array.CreateInstance(typeInfo.Type, nElems);
                for (int i = 0; i < nElems; ++i)
                {
                    var start = context.offset;
                    uint dataLength;
                    if (!TryReadCompressedUInt32(context.data, ref context.offset, out dataLength))
                    {
                        result = null;
                        errorMsg = "Invalid length of data";
                        return false;
                    }
                    byte[] typeData;
                    if (!LittleEndianReader.TryReadByteArray(context.data, ref context.offset, (int)dataLength, out typeData))
                    {
                        result = null;
                        errorMsg = string.Format("Failed to read byte array data. ItemSize:{0}, bytes left:{1}", dataLength, context.data.Length - context.offset);
                        return false;
                    }
                    object item = typeInfo.DeserializeFunction(typeData);
                    array.SetValue(item, i);

                    if (collectSubTypesMetaData)
                    {
                        // Elements have no key, so entries are keyed by index with 0 as the first
                        // number; the second number includes the length prefix.
                        context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - start));
                    }
                }
                result = array;
            }
            else
            {
                var array = new RawCustomArray(typeCode, (int)nElems);
                for (int i = 0; i < nElems; ++i)
                {
                    var start = context.offset;
                    uint dataLength;
                    if (!TryReadCompressedUInt32(context.data, ref context.offset, out dataLength))
                    {
                        result = null;
                        errorMsg = "Invalid length of data";
                        return false;
                    }
                    byte[] typeData;
                    if (!LittleEndianReader.TryReadByteArray(context.data, ref context.offset, (int)dataLength, out typeData))
                    {
                        errorMsg = string.Format("Failed to read byte array data. ItemSize:{0}, bytes left:{1}", dataLength, context.data.Length - context.offset);
                        result = null;
                        return false;
                    }
                    // Without a registered type each element keeps its raw payload bytes under the
                    // shared id.
                    array[i] = typeData;

                    if (collectSubTypesMetaData)
                    {
                        context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - start));
                    }
                }
                result = array;
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Reads a dictionary header, which is the key type byte and value type byte plus any bytes
        /// the value type needs. It returns the closed dictionary type together with the delegates
        /// that will read each key and value. The Unknown code means each element carries its own
        /// type byte and is read through Read as object.
        /// </summary>
        private static Type ReadDictionaryType(ref ReadContext context, out ReadDelegate keyReadDelegate, out ReadDelegate valueReadDelegate, out string errorMsg, int depth)
        {
            if (depth >= ByteReaderConstV18.MaxDepthLimit)
            {
                errorMsg = string.Format("Data depth is more than {0}", ByteReaderConstV18.MaxDepthLimit);
                keyReadDelegate = null;
                valueReadDelegate = null;
                return null;
            }

            byte[] data = context.data;
            // offset >= Length - 2 requires at least three bytes to be left: the two header bytes
            // and one more. With Length 10, offset 7 passes and offset 8 fails.
            if (context.offset >= data.Length - 2)
            {
                keyReadDelegate = null;
                valueReadDelegate = null;
                errorMsg = string.Format("Not enough data to read {0}", "Dictionary");
                return null;
            }

            GpTypeV18 keyType = (GpTypeV18)data[context.offset];
            GpTypeV18 valueType = (GpTypeV18)data[context.offset + 1];
            context.offset += 2;

            Type keyClrType;
            if (keyType == GpTypeV18.Unknown)
            {
                keyClrType = typeof(object);
                keyReadDelegate = Read;
            }
            else
            {
                keyClrType = GetClrElementType(keyType);
                keyReadDelegate = readDelegates[(int)keyType];
                // Only primitive CLR key types and string are allowed, so a Hashtable or array key
                // type is rejected here. A code with no CLR entry falls through to the null check
                // below.
                if (keyClrType != null && !keyClrType.IsPrimitive)
                {
                    if (keyClrType != typeof(string))
                    {
                        keyReadDelegate = null;
                        valueReadDelegate = null;
                        errorMsg = string.Format("Unexpected - cannot serialize Dictionary with key type: {0}", keyClrType);
                        return null;
                    }
                }
            }

            if (keyClrType == null)
            {
                keyReadDelegate = null;
                valueReadDelegate = null;
                errorMsg = string.Format("Failed to find Dictionary Key type {0}", keyType);
                return null;
            }

            Type valueClrType;
            if (valueType == GpTypeV18.Unknown)
            {
                valueClrType = typeof(object);
                valueReadDelegate = Read;
            }
            else if (valueType == GpTypeV18.Dictionary)
            {
                // The nested dictionary's header is part of this header and is consumed here. Each
                // value is still read by ReadDictionary, which reads a header from that value's
                // own bytes.
                valueClrType = ReadDictionaryType(ref context, out errorMsg, depth + 1);
                if (valueClrType == null)
                {
                    valueReadDelegate = null;
                    return null;
                }
                valueReadDelegate = ReadDictionary;
            }
            else if (valueType == GpTypeV18.Array)
            {
                // The value's jagged array type is built from the markers that follow. Values then
                // go through Read, so each one starts with its own type byte; a null from
                // GetDictArrayType fails at the check below.
                valueClrType = GetDictArrayType(ref context);
                valueReadDelegate = Read;
            }
            else if (valueType == GpTypeV18.ObjectArray)
            {
                valueClrType = TypesTable.TypeOfObjectArray;
                valueReadDelegate = ReadObjectArray;
            }
            else if (valueType == GpTypeV18.HashtableArray)
            {
                valueClrType = TypesTable.TypeOfHashtableArray;
                valueReadDelegate = TryReadHashtableArray;
            }
            else if (valueType == GpTypeV18.Custom)
            {
                //customType
                byte typeCode = data[context.offset];
                context.offset += 1;
                // The id byte after the Custom value type belongs to the header, and values are
                // then read without an id of their own.
                valueReadDelegate = ReadCustomTypeWithInfInContext;
                if (!ReadCustomTypeTypeForDict(context.PrivateCustomTypeCache, out errorMsg, typeCode, out valueClrType))
                {
                    return null;
                }
                // The id is kept in the shared context rather than in the delegate, so it must
                // still hold this dictionary's id when ReadDictionaryElements reads the values.
                context.CustomTypeId = typeCode;
            }
            else if (ByteReaderConstV18.SlimCustomFirstTypeCode <= (byte)valueType && (byte)valueType < ByteReaderConstV18.SlimCustomLimitTypeCode)  //slim custom
            {
                // Same mapping as ReadSlimCustomType: a value type of SlimCustomFirstTypeCode + 3
                // means custom id 3, with no extra header byte.
                var customTypeCode = (byte)((byte)valueType - ByteReaderConstV18.SlimCustomFirstTypeCode);

                valueReadDelegate = ReadCustomTypeWithInfInContext;
                if (!ReadCustomTypeTypeForDict(context.PrivateCustomTypeCache, out errorMsg, customTypeCode, out valueClrType))
                {
                    return null;
                }
                context.CustomTypeId = customTypeCode;
            }
            else
            {
                // Other codes use their ClrTypes entry and table delegate; codes with no CLR
                // entry, such as the zero shortcuts, fail below.
                valueClrType = GetClrElementType(valueType);
                valueReadDelegate = readDelegates[(int)valueType];
            }

            if (valueClrType == null)
            {
                keyReadDelegate = null;
                valueReadDelegate = null;
                errorMsg = string.Format("Failed to find Dictionary Value type {0}", valueType);
                return null;
            }
            errorMsg = string.Empty;
            // The generic dictionary type from TypesTable is closed over the two CLR types; for
            // example, String keys and CompressedInt values give a dictionary of string to int.
            return TypesTable.TypeOfDictionary.MakeGenericType(keyClrType, valueClrType);
        }

        /// <summary>
        /// Maps a custom id to the value type used for a dictionary: the registered CLR type, or
        /// the raw value type when raw values are allowed. Otherwise it fails with the id in the
        /// message.
        /// </summary>
        private static bool ReadCustomTypeTypeForDict(CustomTypeCache privateCustomTypeCache, out string errorMsg, byte customTypeId, out Type valueClrType)
        {
            CustomTypeInfo customTypeInfo;
            if (CustomTypeCache.Instance.TryGetCustomTypeInfo(customTypeId, privateCustomTypeCache, out customTypeInfo))
            {
                errorMsg = string.Empty;
                valueClrType = customTypeInfo.Type;
                return true;
            }
            if (Protocol.AllowRawCustomValues)
            {
                errorMsg = string.Empty;
                valueClrType = TypesTable.TypeOfRawCustomValue;
                return true;
            }
            errorMsg = string.Format("Failed to find custom type for code {0}", customTypeId);
            valueClrType = null;
            return false;
        }

        /// <summary>
        /// Type-only variant for a dictionary nested as the value type inside another dictionary's
        /// header. It consumes the key and value type bytes and recurses for deeper dictionaries.
        /// It has no branches for custom, object array or hashtable array values and does not
        /// restrict key types; any code without a ClrTypes entry makes it fail.
        /// </summary>
        private static Type ReadDictionaryType(ref ReadContext context, out string errorMsg, int depth)
        {
            // Unlike the delegate variant, this only needs the two header bytes to be present.
            if (context.offset > context.data.Length - 2)
            {
                errorMsg = string.Format("Not enough data to read {0}", "dictionary type");
                return null;
            }
            if (depth >= ByteReaderConstV18.MaxDepthLimit)
            {
                errorMsg = string.Format("Data depth is more than {0}", ByteReaderConstV18.MaxDepthLimit);
                return null;
            }

            GpTypeV18 keyType = (GpTypeV18)context.data[context.offset++];
            GpTypeV18 valueType = (GpTypeV18)context.data[context.offset++];

            Type keyClrType;
            if (keyType == GpTypeV18.Unknown)
            {
                keyClrType = typeof(object);
            }
            else
            {
                keyClrType = GetClrElementType(keyType);
            }

            if (keyClrType == null)
            {
                errorMsg = string.Format("Failed to find Dictionary Key type {0}", keyType);
                return null;
            }

            Type valueClrType;
            if (valueType == GpTypeV18.Unknown)
            {
                valueClrType = typeof(object);
            }
            else if (valueType == GpTypeV18.Dictionary)
            {
                valueClrType = ReadDictionaryType(ref context, out errorMsg, depth + 1);
                if (valueClrType == null)
                {
                    return null;
                }
            }
            else if (valueType == GpTypeV18.Array)
            {
                valueClrType = GetDictArrayType(ref context);
            }
            else
            {
                valueClrType = GetClrElementType(valueType);
            }

            if (valueClrType == null)
            {
                errorMsg = string.Format("Failed to find Dictionary Value type {0}", valueType);
                return null;
            }
            errorMsg = string.Empty;
            return TypesTable.TypeOfDictionary.MakeGenericType(keyClrType, valueClrType);
        }

        /// <summary>
        /// Reads the element markers of an Array value type. Each extra Array marker adds one level
        /// of jaggedness, and the last marker names the innermost element type. Markers [Short]
        /// give short[], and [Array, ByteArray] give byte[][][] (byte[] from the table plus two
        /// levels). It returns null without an error message when no type can be formed.
        /// </summary>
        private static Type GetDictArrayType(ref ReadContext context)
        {
            var offset = context.offset;
            byte[] data = context.data;
            if (offset >= data.Length)
            {
                return null;
            }

            GpTypeV18 arraySubType = (GpTypeV18)data[offset++];
            int arrayDimNumber = 0;
            // A header that ends in Array markers leaves Array, which has no element type.
            while (arraySubType == GpTypeV18.Array && offset < data.Length)
            {
                arrayDimNumber++;
                arraySubType = (GpTypeV18)data[offset++];
            }
            // The offset is committed before the lookup, so the markers are consumed even when
            // null is returned.
            context.offset = offset;
            var valueClrType = GetClrElementType(arraySubType);
            if (valueClrType == null)
            {
                return null;
            }
            // The first MakeArrayType makes the element type into an array; the loop then adds one
            // level for each extra Array marker.
            var arrayType = valueClrType.MakeArrayType();
            for (int i = 0; i < arrayDimNumber; ++i)
            {
                arrayType = arrayType.MakeArrayType();
            }
            return arrayType;
        }

        /// <summary>
        /// Reads a header, creates the dictionary type through Activator and fills it. It serves
        /// both top-level Dictionary values and values of a dictionary whose value type is
        /// Dictionary.
        /// </summary>
        private static bool ReadDictionary(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            ReadDelegate keyReadDelegate;
            ReadDelegate valueReadDelegate;
            var dictionaryType = ReadDictionaryType(ref context, out keyReadDelegate, out valueReadDelegate, out errorMsg, depth);
            if (dictionaryType == null)
            {
                result = null;
                errorMsg = string.Format("Failed to read dictionary type. errorMsg:{0}", errorMsg);
                return false;
            }
            // The as-cast only yields null if the created type does not implement IDictionary.
            IDictionary dictionary = Activator.CreateInstance(dictionaryType) as IDictionary;
            if (dictionary == null)
            {
                errorMsg = string.Format("Failed to create dictionary of type:{0}", dictionaryType);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }
            if (!ReadDictionaryElements(ref context, keyReadDelegate, valueReadDelegate, dictionary, out errorMsg, depth))
            {
                result = null;
                return false;
            }
            errorMsg = string.Empty;
            result = dictionary;
            return true;
        }

        /// <summary>
        /// Reads the compressed count and then that many key/value pairs, using the delegates
        /// chosen from the header. ReadDictionary uses it for one dictionary, and
        /// TryReadDictionaryArray uses it to fill many dictionaries that share one header.
        /// </summary>
        private static bool ReadDictionaryElements(ref ReadContext context, ReadDelegate keyReadDelegate, ReadDelegate valueReadDelegate, IDictionary dictionary, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                return false;
            }
            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in Dictionary {0}, limit_{1}", nElems, parameterMaxElementsCount);
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            // depth is raised once for all elements, and each delegate then adds its own steps.
            depth++;
            for (int i = 0; i < nElems; ++i)
            {
                var start = context.offset;
                object key;
                if (!keyReadDelegate(ref context, out key, out errorMsg, depth))
                {
                    errorMsg = string.Format("Failed to read dictionary key. errorMsg:{0}", errorMsg);
                    return false;
                }
                // A key read through Read with the Null type code comes back null, which a
                // dictionary key cannot be.
                if (key == null)
                {
                    errorMsg = "Key for dictionary can not be null";
                    return false;
                }

                var mid = context.offset;

                object value;
                if (!valueReadDelegate(ref context, out value, out errorMsg, depth))
                {
                    errorMsg = string.Format("Failed to read value for key:'{0}', errorMsg:'{1}'", key, errorMsg);
                    return false;
                }
                // Assignment through the IDictionary indexer overwrites duplicate keys, so the
                // last value wins.
                dictionary[key] = value;

                if (collectSubTypesMetaData)
                {
                    // Keyed by the key itself: the first number is the key's encoded length and
                    // the second is the value's, both in bytes.
                    context.ParamMetaData.SubtypeMetaData[key] = new KeyValuePair<int, int>(mid - start, context.offset - mid);
                }
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// object[] layout: compressed count followed by that many fully typed values read through
        /// Read, so elements may mix types and may be null.
        /// </summary>
        private static bool ReadObjectArray(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                result = null;
                errorMsg = "Invalid length of data";
                return false;
            }
            // Each element needs at least its type byte; the + 1 gives one byte of slack. With 5
            // bytes left, up to 6 elements pass and 7 fail.
            if (context.data.Length - context.offset + 1 < nElems)
            {
                errorMsg = string.Format("Invalid length of object[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                result = null;
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                result = null;
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in object array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            depth++;
            // Read fills each slot in order, so a failure partway through returns null rather than
            // a partly filled array.
            object[] array = new object[nElems];
            for (int i = 0; i < nElems; ++i)
            {
                var start = context.offset;
                object item;
                if (Read(ref context, out item, out errorMsg, depth))
                {
                    array[i] = item;
                }
                else
                {
                    result = null;
                    return false;
                }
                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - start));
                }
            }
            result = array;
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// bool[] is packed eight to a byte, lowest bit first. For count 10, one full byte gives
        /// elements 0–7, then a second byte gives bits 0 and 1 for elements 8 and 9; two bytes are
        /// consumed.
        /// </summary>
        private static bool TryReadBooleanArray(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                value = null;
                errorMsg = "Failed to read elements count";
                return false;
            }
            // Early check that at least count / 8 bytes remain, with one byte of slack; the loops
            // below still check the bounds byte by byte.
            if (context.data.Length - context.offset + 1 < nElems >> 3)
            {
                value = null;
                errorMsg = string.Format("Invalid length of bool[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                value = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            bool[] array = new bool[nElems];
            int count = (int)nElems / 8;
            int index = 0;
            byte[] data = context.data;
            // Works on a local copy of the offset and writes it back on every exit, failures
            // included.
            var offset = context.offset;
            while (count > 0)
            {
                if (offset >= data.Length)
                {
                    value = null;
                    errorMsg = string.Format("Not enough data to read {0}", "BooleanArray");
                    context.offset = offset;
                    return false;
                }
                byte b = data[offset];
                array[index++] = (b & 0x01) == 0x01;
                array[index++] = (b & 0x02) == 0x02;
                array[index++] = (b & 0x04) == 0x04;
                array[index++] = (b & 0x08) == 0x08;
                array[index++] = (b & 0x10) == 0x10;
                array[index++] = (b & 0x20) == 0x20;
                array[index++] = (b & 0x40) == 0x40;
                array[index++] = (b & 0x80) == 0x80;
                --count;
                ++offset;
            }
            // A count that is not a multiple of 8 needs one more byte, whose low bits supply the
            // leftover elements.
            if (index < nElems)
            {
                if (offset >= data.Length)
                {
                    value = null;
                    errorMsg = string.Format("Not enough data to read {0}", "BooleanArray");
                    context.offset = offset;
                    return false;
                }
                byte b = data[offset];
                offset++;
                int i = 0;
                while (index < nElems)
                {
                    array[index++] = (b & boolMasks[i]) == boolMasks[i];
                    ++i;
                }
            }
            value = array;
            errorMsg = string.Empty;
            context.offset = offset;
            return true;
        }

        /// <summary>
        /// Count prefix followed by that many little-endian Int16 values. The size test before the
        /// limit check requires 2 × count bytes, minus one byte of slack.
        /// </summary>
        private static bool TryReadInt16Array(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                value = null;
                return false;
            }
            if (context.data.Length - context.offset + 1 < (nElems << 1))
            {
                value = null;
                errorMsg = string.Format("Invalid length of short[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                value = null;
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            if (!LittleEndianReader.TryReadInt16Array(context.data, ref context.offset, (int)nElems, out value))
            {
                errorMsg = string.Format("Not enough data to read {0}", "Int16Array");
                return false;
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Count prefix followed by that many 4-byte floats; the early test requires 4 × count
        /// bytes, minus one byte of slack.
        /// </summary>
        private static bool TryReadSingleArray(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                value = null;
                return false;
            }
            if (context.data.Length - context.offset + 1 < nElems << 2)
            {
                value = null;
                errorMsg = string.Format("Invalid length of bool[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                value = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            if (!LittleEndianReader.TryReadSingleArray(context.data, ref context.offset, (int)nElems, out value))
            {
                errorMsg = string.Format("Not enough data to read {0}", "SingleArray");
                return false;
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Count prefix followed by that many 8-byte doubles; the early test requires 8 × count
        /// bytes, minus one byte of slack.
        /// </summary>
        private static bool TryReadDoubleArray(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                value = null;
                return false;
            }
            if (context.data.Length - context.offset + 1 < nElems << 3)
            {
                value = null;
                errorMsg = string.Format("Invalid length of double[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                value = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            if (!LittleEndianReader.TryReadDoubleArray(context.data, ref context.offset, (int)nElems, out value))
            {
                errorMsg = string.Format("Not enough data to read {0}", "DoubleArray");
                return false;
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Count prefix, then that many strings in ReadString's length-prefixed form with no
        /// per-element type byte. The element limit has been reset to int.MaxValue above, so
        /// individual strings are not limited here.
        /// </summary>
        private static bool TryReadStringArray(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                value = null;
                errorMsg = "Failed to read elements count";
                return false;
            }
            // Each string needs at least its one-byte length prefix.
            if (context.data.Length - context.offset + 1 < nElems)
            {
                value = null;
                errorMsg = string.Format("Invalid length of string[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                value = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;

            string[] array = new string[nElems];
            for (int i = 0; i < nElems; ++i)
            {
                var start = context.offset;
                string item;
                if (!ReadString(ref context, out item, out errorMsg))
                {
                    value = null;
                    return false;
                }
                array[i] = item;

                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - start));
                }
            }
            value = array;
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Count prefix, then that many hashtables in ReadHashTable's form with no per-element type
        /// byte.
        /// </summary>
        private static bool TryReadHashtableArray(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Invalid length of data";
                result = null;
                return false;
            }
            // Each hashtable needs at least its one-byte count.
            if (context.data.Length - context.offset + 1 < nElems)
            {
                result = null;
                errorMsg = string.Format("Invalid length of string[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                result = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }
            ++depth;

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;

            Hashtable[] array = new Hashtable[nElems];
            for (int i = 0; i < nElems; ++i)
            {
                var start = context.offset;
                object item;
                if (!ReadHashTable(ref context, out item, out errorMsg, depth))
                {
                    result = null;
                    return false;
                }
                // ReadHashTable returns a Hashtable whenever it succeeds, so this as-cast does not
                // yield null.
                array[i] = item as Hashtable;

                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - start));
                }
            }
            result = array;
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// One dictionary header shared by all elements, then a count, then each dictionary's own
        /// count and pairs through ReadDictionaryElements. The array's element type is the closed
        /// dictionary type, for example dictionary of string to int.
        /// </summary>
        private static bool TryReadDictionaryArray(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            ReadDelegate keyReadDelegate;
            ReadDelegate valueReadDelegate;
            var dictionaryType = ReadDictionaryType(ref context, out keyReadDelegate, out valueReadDelegate, out errorMsg, depth + 1);
            if (dictionaryType == null)
            {
                errorMsg = string.Format("Failed to read dictionary type. errorMsg:{0}", errorMsg);
                result = null;
                return false;
            }

            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                result = null;
                errorMsg = "Failed to read elements count";
                return false;
            }
            if (context.data.Length - context.offset + 1 < nElems)
            {
                result = null;
                errorMsg = string.Format("Invalid length of Dictionary[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }
            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                result = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            // An array whose element type is a reference type can be viewed as IDictionary[]
            // through array covariance. result is set before the loop, so after a failure it still
            // holds the partly filled array.
            var array = (IDictionary[])Array.CreateInstance(dictionaryType, nElems);
            result = array;

            // An empty array needs no element data after the count.
            if (nElems == 0)
            {
                errorMsg = string.Empty;
                return true;
            }

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            depth++;
            for (int i = 0; i < nElems; ++i)
            {
                var start = context.offset;
                // A new dictionary is created for each element from the shared header's type.
                array[i] = (IDictionary)Activator.CreateInstance(dictionaryType);
                if (!ReadDictionaryElements(ref context, keyReadDelegate, valueReadDelegate, array[i], out errorMsg, depth))
                {
                    return false;
                }
                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - start));
                }
            }
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// Jagged array layout: count, then that many fully typed array values. The runtime type of
        /// the first element fixes the element type of the outer array, and later elements must
        /// have exactly that type or be null.
        /// </summary>
        private static bool TryReadArrayInArray(ref ReadContext context, out object result, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                result = null;
                errorMsg = "Failed to read elements count";
                return false;
            }
            // Without a first element there is nothing to take the element type from, so an empty
            // outer array is rejected.
            if (nElems == 0)
            {
                errorMsg = "Empty Nested Arrays are not supported";
                result = null;
                return false;
            }
            // Each nested array needs at least a type byte and a count byte, hence 2 × count, with
            // one byte of slack.
            if (context.data.Length - context.offset + 1 < (nElems << 1))
            {
                result = null;
                errorMsg = string.Format("Invalid length of Array[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                return false;
            }
            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                result = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            var collectSubTypesMetaData = context.CollectSubTypesMetaData;
            context.CollectSubTypesMetaData = false;
            depth++;
            // Read first element to create array of proper class
            var offset = context.offset;
            object element;
            if (!Read(ref context, out element, out errorMsg, depth))
            {
                result = null;
                return false;
            }

            Array nestedArray = element as Array;
            if (nestedArray != null)
            {
                // A first element of type int[] makes an int[][] of length count, and a later
                // short[] fails the exact type test with "Wrong type of object".
                Array finalArray = Array.CreateInstance(nestedArray.GetType(), nElems);
                finalArray.SetValue(nestedArray, 0);

                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData.Add(0, new KeyValuePair<int, int>(0, context.offset - offset));
                }

                for (int i = 1; i < nElems; ++i)
                {
                    offset = context.offset;
                    // The test is exact type equality, not assignability, so a derived or
                    // differently ranked array is rejected.
                    if (Read(ref context, out element, out errorMsg, depth) && (element == null || element.GetType() == finalArray.GetType().GetElementType()))
                    {
                        finalArray.SetValue(element, i);
                    }
                    else
                    {
                        errorMsg = string.IsNullOrEmpty(errorMsg) ? "Wrong type of object" : errorMsg;
                        result = null;
                        return false;
                    }
                    if (collectSubTypesMetaData)
                    {

                        context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - offset));
                    }
                }
                result = finalArray;
                return true;
            }

            // Custom arrays of an unknown id decode as RawCustomArray, which is not a CLR array,
            // so they are collected into a RawCustomArray[] instead.
            RawCustomArray rawCustomArray = element as RawCustomArray;
            if (rawCustomArray != null)
            {
                Array finalArray = new RawCustomArray[nElems];
                finalArray.SetValue(rawCustomArray, 0);

                if (collectSubTypesMetaData)
                {
                    context.ParamMetaData.SubtypeMetaData.Add(0, new KeyValuePair<int, int>(0, context.offset - offset));
                }

                for (int i = 1; i < nElems; ++i)
                {
                    offset = context.offset;
                    if (!Read(ref context, out element, out errorMsg, depth))
                    {
                        result = null;
                        return false;
                    }
                    rawCustomArray = element as RawCustomArray;
                    if (rawCustomArray != null)
                    {
                        finalArray.SetValue(rawCustomArray, i);
                    }
                    if (collectSubTypesMetaData)
                    {
                        context.ParamMetaData.SubtypeMetaData.Add(i, new KeyValuePair<int, int>(0, context.offset - offset));
                    }
                }
                result = finalArray;
                return true;
            }
            // A first element that is neither kind, such as a string or a Hashtable, fails.
            errorMsg = "Wrong type of object";
            result = null;
            return false;
        }

        #endregion

        #region Int, Long, Compressed Int, Compressed Long
        #region Int

        /// <summary>
        /// One unsigned byte, giving values from 0 to 255.
        /// </summary>
        private static bool TryReadInt1(ref ReadContext context, out int value, out string errorMsg, int depth = 0)
        {
            if (context.offset >= context.data.Length)
            {
                errorMsg = string.Format("Not enough data to read {0}", "Int1");
                value = 0;
                return false;
            }
            errorMsg = string.Empty;
            value = context.data[context.offset++];
            return true;
        }

        /// <summary>
        /// Negated one-byte magnitude: a payload of 200 yields -200, so the range is -255 to 0.
        /// </summary>
        private static bool TryReadInt1_(ref ReadContext context, out object value, out string errorMsg, int depth = 0)
        {
            int intValue;
            var returnValue = TryReadInt1(ref context, out intValue, out errorMsg);
            value = -intValue;
            return returnValue;
        }

        private static bool TryReadInt1(ref ReadContext context, out object value, out string errorMsg, int depth = 0)
        {
            int intValue;
            var returnValue = TryReadInt1(ref context, out intValue, out errorMsg);
            value = intValue;
            return returnValue;
        }

        /// <summary>
        /// Same as TryReadInt1_ but boxed as long; the cast comes before the negation.
        /// </summary>
        private static bool TryReadL1_(ref ReadContext context, out object value, out string errorMsg, int depth = 0)
        {
            int intValue;
            var returnValue = TryReadInt1(ref context, out intValue, out errorMsg);
            value = -(long)intValue;
            return returnValue;
        }

        private static bool TryReadL1(ref ReadContext context, out object value, out string errorMsg, int depth = 0)
        {
            int intValue;
            var returnValue = TryReadInt1(ref context, out intValue, out errorMsg);
            value = (long)intValue;
            return returnValue;
        }

        /// <summary>
        /// Two payload bytes decoded by LittleEndianReader.ReadInt2. The bounds test is written as
        /// offset &gt; Length - 2, so both bytes must be present.
        /// </summary>
        private static bool TryReadInt2(byte[] data, ref int offset, out int value, out string errorMsg, int depth = 0)
        {
            if (offset > data.Length - 2)
            {
                errorMsg = string.Format("Not enough data to read {0}", "Int2");
                value = 0;
                return false;
            }
            errorMsg = string.Empty;
            value = LittleEndianReader.ReadInt2(data, offset);
            offset += 2;
            return true;
        }

        /// <summary>
        /// Negated two-byte magnitude, boxed as int.
        /// </summary>
        private static bool TryReadInt2_(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            int intValue;
            var returnValue = TryReadInt2(context.data, ref context.offset, out intValue, out errorMsg);
            value = -intValue;
            return returnValue;
        }

        private static bool TryReadInt2(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            int intValue;
            var returnValue = TryReadInt2(context.data, ref context.offset, out intValue, out errorMsg);
            value = intValue;
            return returnValue;
        }

        /// <summary>
        /// Negated two-byte magnitude, boxed as long.
        /// </summary>
        private static bool TryReadL2_(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            int intValue;
            var returnValue = TryReadInt2(context.data, ref context.offset, out intValue, out errorMsg);
            value = -(long)intValue;
            return returnValue;
        }

        private static bool TryReadL2(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            int intValue;
            var returnValue = TryReadInt2(context.data, ref context.offset, out intValue, out errorMsg);
            value = (long)intValue;
            return returnValue;
        }
        #endregion

        #region Compressed Int
        /// <summary>
        /// Zig-zag varint: the unsigned varint is decoded first and then mapped back to a signed
        /// int.
        /// </summary>
        private static bool TryReadCompressedInt32(ref ReadContext context, out object value, out string errorMsg, int depth = 0)
        {
            uint zigZagCompressedValue;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out zigZagCompressedValue))
            {
                errorMsg = string.Format("Not enough data to read {0}", "Compressed UInt32");
                value = null;
                return false;
            }
            errorMsg = string.Empty;
            value = DecodeZigZag32(zigZagCompressedValue);
            return true;
        }

        /// <summary>
        /// Int-returning overload used by TryReadCompressedInt32Array, so elements are stored
        /// without boxing.
        /// </summary>
        private static bool TryReadCompressedInt32(ref ReadContext context, out int value, out string errorMsg, int depth = 0)
        {
            uint zigZagCompressedValue;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out zigZagCompressedValue))
            {
                errorMsg = string.Format("Not enough data to read {0}", "Compressed UInt32");
                value = 0;
                return false;
            }
            errorMsg = string.Empty;
            value = DecodeZigZag32(zigZagCompressedValue);
            return true;
        }

        /// <summary>
        /// Base-128 varint, least significant group first. Each byte gives 7 bits, and a set high
        /// bit means another byte follows. The bytes 0xAC 0x02 give 0x2C | (0x02 &lt;&lt; 7) = 44 +
        /// 256 = 300.
        /// </summary>
        private static bool TryReadCompressedUInt32(byte[] data, ref int offset, out uint value)
        {
            value = 0;
            // At most five bytes are read (shifts 0 to 28). The fifth byte ends the loop even if
            // its continuation bit is set, and only its low four bits fit in the uint.
            for (int shift = 0; shift != 35; shift += 7)
            {
                // Running out of data mid-value fails, with the offset already past the bytes read
                // so far.
                if (offset >= data.Length)
                {
                    return false;
                }
                byte b = data[offset++];
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            return true;
        }
        #endregion

        #region Compressed Long

        private static bool TryReadCompressedInt64(ref ReadContext context, out object value, out string errorMsg, int depth = 0)
        {
            ulong zigZagCompressedValue;
            if (!TryReadCompressedUInt64(context.data, ref context.offset, out zigZagCompressedValue))
            {
                value = null;
                errorMsg = string.Format("Not enough data to read {0}", "CompressedUInt64");
                return false;
            }
            errorMsg = string.Empty;
            value = DecodeZigZag64(zigZagCompressedValue);
            return true;
        }

        /// <summary>
        /// Buffer-and-offset form used by TryReadCompressedInt64Array, with no error message of its
        /// own.
        /// </summary>
        private static bool TryReadCompressedInt64(byte[] data, ref int offset, out long value)
        {
            ulong zigZagCompressedValue;
            if (!TryReadCompressedUInt64(data, ref offset, out zigZagCompressedValue))
            {
                value = 0;
                return false;
            }
            value = DecodeZigZag64(zigZagCompressedValue);
            return true;
        }

        /// <summary>
        /// Same varint as the 32-bit reader, with up to ten bytes (shifts 0 to 63); of the tenth
        /// byte only the lowest bit fits in the ulong.
        /// </summary>
        private static bool TryReadCompressedUInt64(byte[] data, ref int offset, out ulong value)
        {
            value = 0;
            for (int shift = 0; shift != 70; shift += 7)
            {
                if (offset >= data.Length)
                {
                    return false;
                }
                byte b = data[offset++];
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            return true;
        }

        #endregion

        #region Compressed Int32/Int64 Arrays

        /// <summary>
        /// Count prefix, then that many zig-zag varints. Here the element limit is checked before
        /// the buffer size, unlike the fixed-width arrays.
        /// </summary>
        private static bool TryReadCompressedInt32Array(ref ReadContext context, out object value, out string errorMsg, int depth)
        {
            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                value = null;
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                value = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            // Each varint is at least one byte long, so fewer than count bytes left cannot hold
            // the array.
            if (context.data.Length - context.offset < nElems)
            {
                errorMsg = string.Format("Invalid length of int[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                value = null;
                return false;
            }

            var array = new int[nElems];
            for (int i = 0; i < nElems; ++i)
            {
                int itemValue;
                if (!TryReadCompressedInt32(ref context, out itemValue, out errorMsg))
                {
                    value = null;
                    return false;
                }
                array[i] = itemValue;
            }
            errorMsg = string.Empty;
            value = array;
            return true;
        }

        /// <summary>
        /// Same layout as the int[] reader, but with 64-bit zig-zag varints that can each take up
        /// to ten bytes.
        /// </summary>
        private static bool TryReadCompressedInt64Array(ref ReadContext context, out object value, out string errorMsg, int depth)
        {

            uint nElems;
            if (!TryReadCompressedUInt32(context.data, ref context.offset, out nElems))
            {
                errorMsg = "Failed to read elements count";
                value = null;
                return false;
            }

            var parameterMaxElementsCount = context.ParameterMaxElementsCount;
            context.ParameterMaxElementsCount = int.MaxValue;
            if (nElems > parameterMaxElementsCount)
            {
                context.ErrorCode = PhotonErrorCodes.OperationParameterMaxElementsExceeded;
                errorMsg = string.Format("Too many elements in array {0}, limit_{1}", nElems, parameterMaxElementsCount);
                value = null;
                if (!context.InboundController.OnlyLogLimitsViolations)
                {
                    return false;
                }
                context.ErrorMessage = errorMsg;
            }

            if (context.data.Length - context.offset < nElems)
            {
                errorMsg = string.Format("Invalid length of long[]: length={0}, bytes in buffer={1}", nElems, context.data.Length - context.offset);
                if (log.IsDebugEnabled)
                {
                    log.Debug(errorMsg);
                }
                value = null;
                return false;
            }

            var array = new long[nElems];
            for (int i = 0; i < nElems; ++i)
            {
                long itemValue;
                if (!TryReadCompressedInt64(context.data, ref context.offset, out itemValue))
                {
                    errorMsg = string.Format("Not enough data to read {0}", "CompressedInt64");
                    value = null;
                    return false;
                }
                array[i] = itemValue;
            }
            errorMsg = string.Empty;
            value = array;
            return true;
        }
        #endregion

        #endregion

        #region Uility
        /// <summary>
        /// Reverses zig-zag encoding, which interleaves signs so small magnitudes stay small: 0→0,
        /// 1→-1, 2→1, 3→-2, 4→2. The shifted value gives the magnitude, and the low bit, negated
        /// into all ones or all zeros, flips it for negatives.
        /// </summary>
        private static int DecodeZigZag32(uint value)
        {
            return (int)(value >> 1) ^ (-(int)(value & 1));
        }

        /// <summary>
        /// 64-bit form of the same mapping; for example 5 → (2) ^ (-1) = -3.
        /// </summary>
        private static long DecodeZigZag64(ulong value)
        {
            return (long)(value >> 1) ^ (-((long)value & 1));
        }
        #endregion
    }
}
