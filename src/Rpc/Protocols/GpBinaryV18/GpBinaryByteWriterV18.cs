/*
 * Serializes values, operation requests and responses, events and disconnect messages into the
 * GpBinary V18 byte format on context.stream. Write is the entry point: it writes a Null tag for
 * null and sends arrays to WriteArray. Other values get a GpTypeV18 code from a TypeCode table,
 * special cases, type mappers or the custom type cache. Compact forms such as zero, booleans and
 * small integers go out as a tag that carries the value; otherwise the tag byte is written and a
 * per-type writer from a 256-slot table writes the payload. Containers recurse into Write at depth
 * + 1, lengths and integers use 7-bit varints, and WriteContext carries the stream, a scratch
 * buffer and custom-type state shared between dictionary headers and element writers.
 */
using System;
using System.Collections;
using System.IO;
using Photon.SocketServer.Rpc.ValueTypes;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryV18
{
    using Protocols.GpBinary;
    using System.Collections.Generic;
    using System.Text;

    public static class GpBinaryByteWriterV18
    {
        /// <summary>
        /// Common signature for every table entry and for the key and value writers picked by
        /// dictionary headers; the value arrives boxed and depth is forwarded so nested writes keep
        /// counting levels.
        /// </summary>
        private delegate void WriteDelegate(ref WriteContext context, object value, int depth);
        /// <summary>
        /// 256 slots let any GpTypeV18 byte index the table directly; slots not set in the static
        /// constructor stay null, and Write treats a null slot as having no plain payload writer.
        /// </summary>
        private static readonly WriteDelegate[] writeMethods = new WriteDelegate[1 << 8]; // indexed by the byte value of the GpType, an array is faster than a dictionary
        /// <summary>
        /// Indexed by TypeCode, whose values all fit in 32 slots; only the eight entries set in the
        /// static constructor are filled, and every other slot keeps the default GpTypeV18 value.
        /// </summary>
        private static readonly GpTypeV18[] netTypesToGpTypes = new GpTypeV18[32];

        static GpBinaryByteWriterV18()
        {
            // Each writer registered here writes only the payload, so whoever calls it must
            // already have written the type byte (Write, an array header or a dictionary header)
            // or must rely on a header that declares the type for every element.
            writeMethods[(int) GpTypeV18.Boolean] = WriteBoolean;
            writeMethods[(int) GpTypeV18.Byte] = WriteByte;
            writeMethods[(int) GpTypeV18.Short] = WriteInt16;
            // Int32 and Int64 entries write a bare zigzag varint; Write itself never reaches them
            // for boxed ints because WriteDescriptiveType handles those first, so they serve typed
            // dictionary keys and values.
            writeMethods[(int) GpTypeV18.CompressedInt] = WriteCompressedInt32;
            writeMethods[(int) GpTypeV18.CompressedLong] = WriteCompressedInt64;
            writeMethods[(int) GpTypeV18.Float] = WriteSingle;
            writeMethods[(int) GpTypeV18.Double] = WriteDouble;
            writeMethods[(int) GpTypeV18.String] = WriteStringObject;
            writeMethods[(int) GpTypeV18.Hashtable] = WriteHashTable;
            writeMethods[(int) GpTypeV18.Dictionary] = WriteDictionary;
            writeMethods[(int) GpTypeV18.ShortArray] = WriteInt16Array;
            writeMethods[(int) GpTypeV18.CompressedIntArray] = WriteInt32ArrayCompressed;
            writeMethods[(int) GpTypeV18.CompressedLongArray] = WriteInt64ArrayCompressed;
            writeMethods[(int) GpTypeV18.DoubleArray] = WriteDoubleArray;
            writeMethods[(int) GpTypeV18.FloatArray] = WriteSingleArray;
            writeMethods[(int) GpTypeV18.BooleanArray] = WriteBoolArray;
            writeMethods[(int) GpTypeV18.StringArray] = WriteStringArray;
            writeMethods[(int) GpTypeV18.ByteArray] = WriteByteArray;
            writeMethods[(int) GpTypeV18.ObjectArray] = WriteObjectArray;
            writeMethods[(int) GpTypeV18.Null] = WriteNull;
            writeMethods[(int) GpTypeV18.Custom] = WriteCustomTypeNoTypeInfo;

            // Only these eight TypeCodes are mapped here; decimal, RawCustomValue, collections and
            // message types are resolved by the special cases in GetGpType(Type).
            netTypesToGpTypes[(int) TypeCode.Boolean] = GpTypeV18.Boolean;
            netTypesToGpTypes[(int) TypeCode.Byte] = GpTypeV18.Byte;
            netTypesToGpTypes[(int) TypeCode.Int16] = GpTypeV18.Short;
            netTypesToGpTypes[(int) TypeCode.Int32] = GpTypeV18.CompressedInt;
            netTypesToGpTypes[(int) TypeCode.Int64] = GpTypeV18.CompressedLong;
            netTypesToGpTypes[(int) TypeCode.String] = GpTypeV18.String;
            netTypesToGpTypes[(int) TypeCode.Single] = GpTypeV18.Float;
            netTypesToGpTypes[(int) TypeCode.Double] = GpTypeV18.Double;
        }

        public static void Write(ref WriteContext context, object value, int depth)
        {
            // The depth check runs before any byte is written, and every nested value comes back
            // through here at a higher depth, so GlobalProtocolTraits.CheckDepth sees each level
            // of nesting.
            GlobalProtocolTraits.CheckDepth(depth);

            if (value == null)
            {
                // Null is a single tag byte with no payload.
                context.stream.WriteByte((byte) GpTypeV18.Null);
                return;
            }

            Type type = value.GetType();
            // Arrays are handled before GetGpType because every array type implements IList and
            // would otherwise map to ObjectArray and lose its typed encoding.
            if (type.IsArray)
            {
                WriteArray(ref context, type, value, depth);
                return;
            }

            // Passed by ref because GetGpType can swap the value (decimal to double, or a type
            // mapper's substitute) and the type, and for RawCustomValue it sets context.ValueType
            // and context.writeCustomTypeId.
            GpTypeV18 gpType = GetGpType(ref type, ref value, ref context);
            // When WriteDescriptiveType returns true it has written the complete encoding, tag
            // included, and nothing else may follow for this value.
            if (WriteDescriptiveType(ref context, value, gpType))
                return;

            // The code can be a slim custom code computed in GetGpType; when the table has no
            // writer for that byte, control reaches WriteCustomType with writeType true, which
            // emits the slim byte itself.
            var writeMethod = writeMethods[(byte) gpType];
            if (writeMethod != null)
            {
                // Tag first, then the payload writer, which receives depth + 1 so its nested
                // values count one level deeper.
                context.stream.WriteByte((byte) gpType);
                writeMethod(ref context, value, depth + 1);
            }
            else if (type == TypesTable.TypeOfArrayList)
            {
                // ArrayList values are written with the same ObjectArray layout as object[]: tag,
                // count, then each element with its own tag.
                context.stream.WriteByte((byte) GpTypeV18.ObjectArray);
                WriteObjectArray(ref context, (IList) value, depth + 1);
            }
            else if (WriteCustomType(ref context, value, type, true))
                return;
            else
                throw new InvalidDataException("cannot serialize(): " + type);
        }

        /// <summary>
        /// Returns true only when the whole value is already written. Booleans become a BooleanTrue
        /// or BooleanFalse tag alone, and ints and longs always go through WriteVarInt32 or
        /// WriteVarInt64. Bytes, shorts, floats and doubles are handled here only when zero:
        /// (short)0 becomes the single Short0 byte, while (short)7 breaks out, returns false, and
        /// Write then emits the Short tag followed by two bytes.
        /// </summary>
        private static bool WriteDescriptiveType(ref WriteContext context, object value, GpTypeV18 gpType)
        {
            switch (gpType)
            {
                case GpTypeV18.CompressedInt:
                    WriteVarInt32(ref context, (int) value);
                    return true;
                case GpTypeV18.Boolean:
                    context.stream.WriteByte((bool) value ? (byte) GpTypeV18.BooleanTrue : (byte) GpTypeV18.BooleanFalse);
                    return true;
                case GpTypeV18.Byte:
                    if ((byte) value != 0) break;
                    context.stream.WriteByte((byte) GpTypeV18.Byte0);
                    return true;
                case GpTypeV18.Short:
                    if ((short) value != 0) break;
                    context.stream.WriteByte((byte) GpTypeV18.Short0);
                    return true;
                case GpTypeV18.CompressedLong:
                    WriteVarInt64(ref context, (long) value);
                    return true;
                case GpTypeV18.Float:
                    // -0.0f compares equal to 0, so it is also written as Float0; NaN compares
                    // unequal and takes the full four-byte path.
                    if ((float) value != 0) break;
                    context.stream.WriteByte((byte) GpTypeV18.Float0);
                    return true;
                case GpTypeV18.Double:
                    if ((double) value != 0) break;
                    context.stream.WriteByte((byte) GpTypeV18.Double0);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Registered under the Custom tag, so the tag is already out and writeType is false. The
        /// type comes from context.ValueType when GetGpType or a dictionary header set it,
        /// otherwise from the value's runtime type.
        /// </summary>
        private static void WriteCustomTypeNoTypeInfo(ref WriteContext context, object value, int depth)
        {
            var type = context.ValueType ?? value.GetType();
            WriteCustomType(ref context, value, type, false);
        }

        /// <summary>
        /// Lookup order: context.CustomTypeInfo, set by a dictionary header for all of that
        /// dictionary's values, wins. Next comes the custom type cache, searched together with the
        /// private cache, then RawCustomValue and RawCustomArray. False means none matched, and
        /// Write then throws.
        /// </summary>
        private static bool WriteCustomType(ref WriteContext context, object value, Type valueType, bool writeType)
        {
            var cti = context.CustomTypeInfo;
            if (cti != null ||
                CustomTypeCache.Instance.TryGetCustomTypeInfo(valueType, context.privateCustomTypeCache, out cti))
            {
                WriteCustomType(ref context, cti, value, writeType);
                return true;
            }

            if (valueType == TypesTable.TypeOfRawCustomValue)
            {
                WriteCustomType(ref context, (RawCustomValue) value, writeType);
                return true;
            }

            if (valueType == TypesTable.TypeOfRawCustomArray)
            {
                WriteCustomTypeArray(ref context, (RawCustomArray) value, writeType);
                return true;
            }

            return false;
        }
        
        public static void WriteEventData(ref WriteContext context, object value, int depth = 0)
        {
            WriteEventData(ref context, (IEventData) value, depth);
        }

        /// <summary>
        /// Layout: event code byte, parameter count byte, then for each parameter its key byte
        /// followed by the value with its own type tag. The count is stored in a single byte, and
        /// null Parameters is written as a count of 0.
        /// </summary>
        public static void WriteEventData(ref WriteContext context, IEventData eventData, int depth = 0)
        {
            context.stream.WriteByte(eventData.Code);
            if (eventData.Parameters == null)
            {
                context.stream.WriteByte(0);
                return;
            }

            context.stream.WriteByte((byte) eventData.Parameters.Count);
            foreach (var parameter in eventData.Parameters)
            {
                context.stream.WriteByte(parameter.Key);
                Write(ref context, parameter.Value, depth + 1);
            }
        }

        public static void WriteOperationRequest(ref WriteContext context, object value, int depth = 0)
        {
            WriteOperationRequest(ref context, (OperationRequest) value, depth);
        }

        /// <summary>
        /// Same layout as an event: operation code, one-byte parameter count (0 when Parameters is
        /// null), then key byte and tagged value per parameter.
        /// </summary>
        public static void WriteOperationRequest(ref WriteContext context, OperationRequest operationRequest, int depth = 0)
        {
            context.stream.WriteByte(operationRequest.OperationCode);

            if (operationRequest.Parameters != null)
            {
                context.stream.WriteByte((byte) operationRequest.Parameters.Count);
                foreach (var parameter in operationRequest.Parameters)
                {
                    context.stream.WriteByte(parameter.Key);
                    Write(ref context, parameter.Value, depth + 1);
                }
            }
            else
            {
                context.stream.WriteByte(0);
            }
        }

        public static void WriteOperationResponse(ref WriteContext context, object operationResponse, int depth = 0)
        {
            WriteOperationResponse(ref context, (OperationResponse) operationResponse, depth);
        }

        /// <summary>
        /// Layout: operation code byte, return code as two bytes, debug message as either a Null
        /// tag or a String tag plus string, then the one-byte parameter count and parameters.
        /// </summary>
        public static void WriteOperationResponse(ref WriteContext context, OperationResponse operationResponse, int depth = 0)
        {
            context.stream.WriteByte(operationResponse.OperationCode);
            WriteInt16(ref context, operationResponse.ReturnCode);

            // An empty debug message is written as Null as well, so a reader cannot tell empty
            // from null.
            if (string.IsNullOrEmpty(operationResponse.DebugMessage))
            {
                context.stream.WriteByte((byte) GpTypeV18.Null);
            }
            else
            {
                context.stream.WriteByte((byte) GpTypeV18.String);
                WriteString(ref context, operationResponse.DebugMessage);
            }

            if (operationResponse.Parameters != null)
            {
                context.stream.WriteByte((byte) operationResponse.Parameters.Count);
                foreach (var parameter in operationResponse.Parameters)
                {
                    context.stream.WriteByte(parameter.Key);
                    Write(ref context, parameter.Value, depth + 1);
                }
            }
            else
            {
                context.stream.WriteByte(0);
            }
        }

        internal static void WriteDisconnectMessage(ref WriteContext context, object message, int depth = 0)
        {
            WriteDisconnectMessage(ref context, (DisconnectMessage) message, depth);
        }

        /// <summary>
        /// Unlike the other message writers there is no leading code byte: the code is written as a
        /// two-byte short, followed by the message as a Null tag or a String tag plus string, then
        /// the parameters.
        /// </summary>
        public static void WriteDisconnectMessage(ref WriteContext context, DisconnectMessage message, int depth = 0)
        {
            WriteInt16(ref context, message.Code);
            if (string.IsNullOrEmpty(message.Message))
            {
                context.stream.WriteByte((byte) GpTypeV18.Null);
            }
            else
            {
                context.stream.WriteByte((byte) GpTypeV18.String);
                WriteString(ref context, message.Message);
            }

            if (message.Parameters != null)
            {
                context.stream.WriteByte((byte) message.Parameters.Count);
                foreach (var parameter in message.Parameters)
                {
                    context.stream.WriteByte(parameter.Key);
                    Write(ref context, parameter.Value, depth);
                }
            }
            else
            {
                context.stream.WriteByte(0);
            }
        }

        /// <summary>
        /// Plain table lookup; every TypeCode value is below 32, so the index is always in range.
        /// </summary>
        private static GpTypeV18 GetGpType(TypeCode typeCode)
        {
            return netTypesToGpTypes[(byte) typeCode];
        }

        /// <summary>
        /// Resolution order matters. Null gives Null, primitives and string come from the TypeCode
        /// table, then Hashtable and any closed Dictionary&lt;,&gt; are checked. Any IList, which
        /// includes arrays and List&lt;T&gt;, becomes ObjectArray before decimal, RawCustomValue
        /// and the message types are considered. Anything left is Unknown.
        /// </summary>
        private static GpTypeV18 GetGpType(Type type)
        {
            if (type == null)
                return GpTypeV18.Null;
            var code = GetGpType(Type.GetTypeCode(type));
            if (code != GpTypeV18.Unknown) return code;

            if (type == TypesTable.TypeOfHashtable)
                return GpTypeV18.Hashtable;
            if (type.IsGenericType)
            {
                var generic = type.GetGenericTypeDefinition();
                // Compares generic type definitions, so Dictionary<string,int> and
                // Dictionary<object,object> both map to Dictionary.
                if (TypesTable.TypeOfDictionary == generic)
                    return GpTypeV18.Dictionary;
            }

            if (typeof(IList).IsAssignableFrom(type))
                return GpTypeV18.ObjectArray;
            if (type == TypesTable.TypeOfDecimal)
                return GpTypeV18.Double;
            if (type == TypesTable.TypeOfRawCustomValue)
                return GpTypeV18.Custom;
            if (typeof(IEventData).IsAssignableFrom(type))
                return GpTypeV18.EventData;
            if (type == TypesTable.TypeOfOperationResponse)
                return GpTypeV18.OperationResponse;
            if (type == TypesTable.TypeOfOperationRequest)
                return GpTypeV18.OperationRequest;
            return GpTypeV18.Unknown;
        }

        /// <summary>
        /// Adds the value-dependent decisions to GetGpType(Type). RawCustomValue codes below 100
        /// return a slim code, one byte naming both "custom" and the id, so no id byte follows;
        /// codes of 100 or more return Custom and set writeCustomTypeId so the id is written after
        /// the tag. Example: Code 5 gives SlimCustomFirstTypeCode + 5; Code 150 gives a Custom tag,
        /// then byte 150.
        /// </summary>
        private static GpTypeV18 GetGpType(ref Type type, ref object value, ref WriteContext context)
        {
            var code = GetGpType(type);
            if (code != GpTypeV18.Unknown)
            {
                if (code == GpTypeV18.Custom)
                {
                    // Stored so WriteCustomTypeNoTypeInfo and WriteCustomType resolve the payload
                    // from this exact type.
                    context.ValueType = type;
                    var custom = (RawCustomValue) value;
                    if (custom.Code < 100)
                    {
                        context.writeCustomTypeId = false;
                        return (GpTypeV18)(byte) (ByteReaderConstV18.SlimCustomFirstTypeCode + custom.Code);
                    }
                    context.writeCustomTypeId = true;
                }
                else if (code == GpTypeV18.Double && type == TypesTable.TypeOfDecimal)
                {
                    // Converted here so that the zero check in WriteDescriptiveType and the Double
                    // writer both see a double; precision beyond a double is lost.
                    value = Convert.ToDouble((decimal) value);
                }

                return code;
            }

            // Unknown types are offered to the type mappers, which may substitute the value; the
            // type and code are then recomputed from the substitute, and a null substitute gives
            // Null. If no mapper claims the type, Unknown is returned and Write falls back to
            // ArrayList and custom handling.
            if (GetKnownType(type, ref value, context.privateCustomTypeCache))
            {
                type = value?.GetType();
                code = GetGpType(type);
            }

            return code;
        }

        /// <summary>
        /// The private cache's mapper is asked first; the global mapper on CustomTypeCache.Instance
        /// is only asked when there is no private mapper or it declined.
        /// </summary>
        private static bool GetKnownType(Type type, ref object value, CustomTypeCache privateCustomTypeCache)
        {
            bool found = false;
            var typeMapper = privateCustomTypeCache?.TypeMapper;
            if (typeMapper != null)
                found = typeMapper.OnUnknownType(type, ref value);
            if (!found)
            {
                typeMapper = CustomTypeCache.Instance.TypeMapper;
                if (typeMapper != null)
                    found = typeMapper.OnUnknownType(type, ref value);
            }

            return found;
        }

        private static void WriteByte(ref WriteContext context, object value, int depth)
        {
            context.stream.WriteByte((byte) value);
        }

        private static void WriteBoolean(ref WriteContext context, object value, int depth)
        {
            // Payload form 1/0, used where a header already declared Boolean (typed dictionaries);
            // Write itself encodes booleans as BooleanTrue or BooleanFalse tags.
            context.stream.WriteByte((bool) value ? (byte)1 : (byte)0);
        }

        private static void WriteInt16(ref WriteContext context, object value, int depth)
        {
            WriteInt16(ref context, (short) value);
        }

        /// <summary>
        /// Uses the first two bytes of context.buffer as scratch; every fixed-size writer reuses
        /// that buffer, so its contents never outlive one call.
        /// </summary>
        private static void WriteInt16(ref WriteContext context, short value)
        {
            LittleEndianWriter.WriteInt16(context.buffer, 0, value);
            context.stream.Write(context.buffer, 0, sizeof(short));
        }

        /// <summary>
        /// A decimal can arrive here unconverted, for example as a value of a dictionary whose
        /// declared value type maps to Double, so it is converted before writing.
        /// </summary>
        private static void WriteDouble(ref WriteContext context, object value, int depth)
        {
            if (value.GetType() == TypesTable.TypeOfDecimal)
            {
                WriteDouble(ref context, Convert.ToDouble(value));
                return;
            }

            WriteDouble(ref context, (double) value);
        }

        private static void WriteDouble(ref WriteContext context, double value)
        {
            // Needs context.buffer to hold at least eight bytes.
            LittleEndianWriter.WriteDouble(context.buffer, 0, value);
            context.stream.Write(context.buffer, 0, sizeof(double));
        }

        private static void WriteSingle(ref WriteContext context, object value, int depth)
        {
            WriteSingle(ref context, (float) value);
        }

        private static void WriteSingle(ref WriteContext context, float value)
        {
            LittleEndianWriter.WriteSingle(context.buffer, 0, value);
            context.stream.Write(context.buffer, 0, sizeof(float));
        }

        private static void WriteStringObject(ref WriteContext context, object value, int depth)
        {
            WriteString(ref context, (string) value);
        }

        /// <summary>
        /// The length prefix is the UTF-8 byte count, not the character count: "é" is written as
        /// length 2 followed by two bytes. Callers keep null away from this method: Write sends
        /// null as a Null tag and WriteStringArray throws first.
        /// </summary>
        private static void WriteString(ref WriteContext context, string value)
        {
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(value);
            WriteCompressedUInt32(ref context, (uint)utf8Bytes.Length);
            context.stream.Write(utf8Bytes, 0, utf8Bytes.Length);
        }

        private static void WriteHashTable(ref WriteContext context, object value, int depth)
        {
            Hashtable hashtable = (Hashtable) value;
            // Count as a varint, then each key and each value through Write with its own type tag,
            // in the Hashtable's enumeration order.
            WriteIntLength(ref context, hashtable.Count);

            foreach (DictionaryEntry entry in hashtable)
            {
                Write(ref context, entry.Key, depth + 1);
                Write(ref context, entry.Value, depth + 1);
            }
        }

        /// <summary>
        /// Picks an encoding from the element type. For byte[] and short[] the tag goes to the
        /// stream here; for int, long, bool, float and double arrays setType true makes the array
        /// writer put the tag into its own buffer, so tag, count and data go out in one stream
        /// write.
        /// </summary>
        private static void WriteArray(ref WriteContext context, Type type, object value, int depth)
        {
            var element = type.GetElementType();

            if (element == null)
                throw new InvalidDataException(string.Format("Arrays of type {0} are not supported", type));

            // Primitive element types missing from this switch, such as char, fall through to the
            // later checks and end in the exception unless the custom type cache knows them.
            if (element.IsPrimitive)
            {
                switch (Type.GetTypeCode(element))
                {
                    case TypeCode.Byte:
                        context.stream.WriteByte((byte) GpTypeV18.ByteArray);
                        WriteByteArray(ref context, (byte[]) value);
                        return;
                    case TypeCode.Int16:
                        context.stream.WriteByte((byte) GpTypeV18.ShortArray);
                        WriteInt16Array(ref context, (short[]) value);
                        return;
                    case TypeCode.Int32:
                        WriteInt32ArrayCompressed(ref context, (int[]) value, true);
                        return;
                    case TypeCode.Int64:
                        WriteInt64ArrayCompressed(ref context, (long[]) value, true);
                        return;
                    case TypeCode.Boolean:
                        WriteBoolArray(ref context, (bool[]) value, true);
                        return;
                    case TypeCode.Single:
                        WriteSingleArray(ref context, (float[]) value, true);
                        return;
                    case TypeCode.Double:
                        WriteDoubleArray(ref context, (double[]) value, true);
                        return;
                }
            }

            // Jagged arrays are written as an Array tag and count, and each inner array goes back
            // through Write.
            if (element.IsArray)
            {
                WriteArrayInArray(ref context, value, depth);
                return;
            }

            if (element == TypesTable.TypeOfString)
            {
                WriteStringArray(ref context, (string[]) value, true);
                return;
            }

            // object[] elements each carry their own type tag.
            if (element == TypesTable.TypeOfObject)
            {
                context.stream.WriteByte((byte) GpTypeV18.ObjectArray);
                WriteObjectArray(ref context, (object[]) value, depth + 1);
                return;
            }

            if (element == TypesTable.TypeOfHashtable)
            {
                var hashtableArray = (Hashtable[])value;
                context.stream.WriteByte((byte)GpTypeV18.HashtableArray);
                WriteHashtableArray(ref context, hashtableArray, depth + 1);
                return;
            }

            if (element == TypesTable.TypeOfRawCustomArray)
            {
                WriteArrayOfRawCustomArray(ref context, (RawCustomArray[]) value);
                return;
            }

            // Dictionary arrays share one header derived from the element type; each dictionary
            // then contributes only its count and pairs, written by the delegates that header
            // chose.
            if (element.IsGenericType)
            {
                var generic = element.GetGenericTypeDefinition();
                if (TypesTable.TypeOfDictionary == generic)
                {
                    var dictionaryArray = (IDictionary[]) value;
                    context.stream.WriteByte((byte) GpTypeV18.DictionaryArray); // dictionary array type
                    WriteDictionaryHeader(ref context, element, out var keyWriteDelegate, out var valueWriteDelegate, depth);

                    WriteIntLength(ref context, dictionaryArray.Length);
                    foreach (var dictionary in dictionaryArray)
                    {
                        WriteDictionaryElements(ref context, dictionary, keyWriteDelegate, valueWriteDelegate, depth);
                    }

                    return;
                }
            }

            // Arrays of registered custom types become a TypedArray with one shared type code.
            if (CustomTypeCache.Instance.TryGetCustomTypeInfo(element, context.privateCustomTypeCache, out var customTypeInfo))
            {
                WriteCustomTypeArray(ref context, customTypeInfo, (IList)value);
                return;
            }

            throw new InvalidDataException(string.Format("Arrays of type {0} are not supported", type));
        }

        private static void WriteHashtableArray(ref WriteContext context, object array, int depth)
        {
            WriteHashtableArray(ref context, (Hashtable[]) array, depth);
        }

        /// <summary>
        /// Each hashtable is written by WriteHashTable directly, so the elements carry no tag of
        /// their own; the HashtableArray tag already declares them.
        /// </summary>
        private static void WriteHashtableArray(ref WriteContext context, Hashtable[] array, int depth)
        {
            WriteIntLength(ref context, array.Length);

            foreach (Hashtable item in array)
            {
                WriteHashTable(ref context, item, depth + 1);
            }
        }

        private static void WriteByteArray(ref WriteContext context, object value, int depth = 0)
        {
            WriteByteArray(ref context, (byte[]) value);
        }

        /// <summary>
        /// Length as a varint, then the raw bytes, with no per-byte encoding.
        /// </summary>
        private static void WriteByteArray(ref WriteContext context, byte[] value)
        {
            WriteIntLength(ref context, value.Length);
            context.stream.Write(value, 0, value.Length);
        }

        private static void WriteInt32ArrayCompressed(ref WriteContext context, object values, int depth = 0)
        {
            WriteInt32ArrayCompressed(ref context, (int[]) values, false);
        }

        /// <summary>
        /// Buffer size 7 + 5n covers one tag byte, a count of at most 5 varint bytes and at most 5
        /// bytes per 32-bit zigzag varint. Example [1, -1, 300] with setType: tag, count 03, 02,
        /// 01, then 600 as D8 04, six bytes in all.
        /// </summary>
        private static void WriteInt32ArrayCompressed(ref WriteContext context, int[] values, bool setType)
        {
            var buffer = new byte[7 + 5*values.Length]; // type + ValueCount + up to 5 bytes per value
            int position;
            if (setType)
            {
                buffer[0] = (byte)GpTypeV18.CompressedIntArray;
                position = 1;
            }
            else
            {
                position = 0;
            }

            WriteCompressedUInt32(buffer, (uint)values.Length, ref position);
            for (int i = 0; i < values.Length; i++)
            {
                WriteCompressedInt32(buffer, values[i], ref position);
            }

            context.stream.Write(buffer, 0, position);
        }

        private static void WriteInt64ArrayCompressed(ref WriteContext context, object values, int depth = 0)
        {
            WriteInt64ArrayCompressed(ref context, (long[]) values, false);
        }

        /// <summary>
        /// A 64-bit value needs up to 10 seven-bit groups, hence 10 bytes per element plus room for
        /// the tag and count.
        /// </summary>
        private static void WriteInt64ArrayCompressed(ref WriteContext context, long[] values, bool setType)
        {
            var buffer = new byte[7 + 10*values.Length]; // type + ValueCount + up to 10 bytes per value
            int position;

            if (setType)
            {
                buffer[0] = (byte)GpTypeV18.CompressedLongArray;
                position = 1;
            }
            else
            {
                position = 0;
            }

            WriteCompressedUInt32(buffer, (uint)values.Length, ref position);
            for (int i = 0; i < values.Length; i++)
            {
                WriteCompressedInt64(buffer, values[i], ref position);
            }

            context.stream.Write(buffer, 0, position);
        }

        private static void WriteBoolArray(ref WriteContext context, object value, int depth = 0)
        {
            WriteBoolArray(ref context, (bool[]) value, false);
        }

        /// <summary>
        /// Packs eight booleans per byte, element 8k + j in bit j of byte k, with a final partial
        /// byte for the remainder. The buffer size 8 + n/8 covers the tag, a count of up to 5
        /// bytes, the full bytes and one partial byte. Example: 10 values give the tag (if
        /// written), count 0A, one full byte, then one byte holding elements 8 and 9 in bits 0 and
        /// 1.
        /// </summary>
        private static void WriteBoolArray(ref WriteContext context, bool[] value, bool writeType)
        {
            var byteCount = value.Length >> 3;
            var bytes = new byte[8 + byteCount];

            int bytesIndex;
            if (writeType)
            {
                bytes[0] = (byte)GpTypeV18.BooleanArray;
                bytesIndex = 1;
            }
            else
            {
                bytesIndex = 0;
            }

            WriteCompressedUInt32(bytes, (uint)value.Length, ref bytesIndex);

            var index = 0;

            // Handles only complete groups of eight; byteCount was n >> 3, so index never runs
            // past the array here.
            while (byteCount > 0)
            {
                byte temp = 0;
                if (value[index++]) temp |= (1 << 0);
                if (value[index++]) temp |= (1 << 1);
                if (value[index++]) temp |= (1 << 2);
                if (value[index++]) temp |= (1 << 3);
                if (value[index++]) temp |= (1 << 4);
                if (value[index++]) temp |= (1 << 5);
                if (value[index++]) temp |= (1 << 6);
                if (value[index++]) temp |= (1 << 7);
                bytes[bytesIndex] = temp;
                --byteCount;
                ++bytesIndex;
            }

            // The remaining 1 to 7 values go into the low bits of one more byte; the unused high
            // bits stay zero.
            if (index < value.Length)
            {
                byte temp = 0;
                int count = 0;
                for (; index < value.Length; ++index)
                {
                    if (value[index]) temp |= (byte)(1 << count);
                    ++count;
                }

                bytes[bytesIndex] = temp;
                ++bytesIndex;
            }

            context.stream.Write(bytes, 0, bytesIndex);
        }

        private static void WriteInt16Array(ref WriteContext context, object value, int depth)
        {
            WriteInt16Array(ref context, (short[]) value);
        }

        /// <summary>
        /// Never writes a tag; WriteArray writes ShortArray to the stream first, and typed
        /// dictionary headers declare it. The 7 spare bytes cover the count varint.
        /// </summary>
        private static void WriteInt16Array(ref WriteContext context, short[] value)
        {
            var bytes = new byte[7 + (value.Length * sizeof(short))];
            int index = 0;

            WriteCompressedUInt32(bytes, (uint)value.Length, ref index);

            LittleEndianWriter.WriteInt16Array(bytes, index, value);
            index += sizeof(short) * value.Length;

            context.stream.Write(bytes, 0, index);
        }

        private static void WriteSingleArray(ref WriteContext context, object values, int depth = 0)
        {
            WriteSingleArray(ref context, (float[]) values, false);
        }

        /// <summary>
        /// Same layout as the other fixed-width arrays: optional tag, varint count, then four bytes
        /// per value through LittleEndianWriter.
        /// </summary>
        private static void WriteSingleArray(ref WriteContext context, float[] values, bool setType)
        {
            var bytes = new byte[7 + (values.Length * sizeof(float))];
            int index;
            if (setType)
            {
                bytes[0] = (byte)GpTypeV18.FloatArray;
                index = 1;
            }
            else
            {
                index = 0;
            }

            WriteCompressedUInt32(bytes, (uint)values.Length, ref index);

            LittleEndianWriter.WriteSingleArray(bytes, index, values);
            index += sizeof(float) * values.Length;

            context.stream.Write(bytes, 0, index);
        }

        private static void WriteDoubleArray(ref WriteContext context, object values, int depth = 0)
        {
            WriteDoubleArray(ref context, (double[]) values, false);
        }

        /// <summary>
        /// Optional tag, varint count, then eight bytes per value; the buffer covers the worst
        /// case, and only index bytes are sent.
        /// </summary>
        private static void WriteDoubleArray(ref WriteContext context, double[] values, bool setType)
        {
            var bytes = new byte[7 + (values.Length * sizeof(double))];
            
            int index ;
            if (setType)
            {
                bytes[0] = (byte)GpTypeV18.DoubleArray;
                index = 1;
            }
            else
            {
                index = 0;
            }

            WriteCompressedUInt32(bytes, (uint)values.Length, ref index);

            LittleEndianWriter.WriteDoubleArray(bytes, index, values);
            index += sizeof(double) * values.Length;

            context.stream.Write(bytes, 0, index);
        }
        
        private static void WriteStringArray(ref WriteContext context, object value, int depth = 0)
        {
            WriteStringArray(ref context, (string[]) value, false);
        }

        /// <summary>
        /// Each string is written as its UTF-8 length and bytes, with no per-element tag. A null
        /// element throws, and by then the tag, count and earlier strings are already on the
        /// stream.
        /// </summary>
        private static void WriteStringArray(ref WriteContext context, string[] values, bool setType)
        {
            if (setType)
                context.stream.WriteByte((byte) GpTypeV18.StringArray);
            WriteCompressedUInt32(ref context, (uint)values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == null)
                    throw new InvalidOperationException("cannot serialize null values inside an array");
                WriteString(ref context, values[i]);
            }
        }

        private static void WriteNull(ref WriteContext context, object nil, int depth = 0)
        {
            context.stream.WriteByte((byte) GpTypeV18.Null);
        }

        private static void WriteObjectArray(ref WriteContext context, object array, int depth)
        {
            WriteObjectArray(ref context, (IList) array, depth + 1);
        }

        /// <summary>
        /// Count as a varint, then each element through Write with its own tag; this serves
        /// object[], ArrayList and any other IList that GetGpType mapped to ObjectArray.
        /// </summary>
        private static void WriteObjectArray(ref WriteContext context, IList array, int depth)
        {
            WriteIntLength(ref context, array.Count);

            foreach (object o in array)
            {
                Write(ref context, o, depth + 1);
            }
        }

        /// <summary>
        /// Writes an Array tag and the outer length, then passes each inner array through Write,
        /// which chooses its encoding and tag; a null inner array becomes a Null tag.
        /// </summary>
        private static void WriteArrayInArray(ref WriteContext context, object value, int depth)
        {
            var nestedArray = (Array) value;
            context.stream.WriteByte((byte) GpTypeV18.Array);
            WriteIntLength(ref context, nestedArray.Length);

            foreach (Array item in nestedArray)
            {
                Write(ref context, item, depth + 1);
            }
        }

        /// <summary>
        /// With writeType, a code below 100 is written as one slim byte and a larger code as a
        /// Custom tag plus the code byte. Without writeType, the code byte is written only when
        /// context.writeCustomTypeId asks for it, because a header or GetGpType may already have
        /// carried it.
        /// </summary>
        private static void WriteCustomType(ref WriteContext context, CustomTypeInfo customTypeInfo, object value, bool writeType)
        {
            if (writeType)
            {
                if (customTypeInfo.Code < 100)
                {
                    context.stream.WriteByte((byte) (ByteReaderConstV18.SlimCustomFirstTypeCode + customTypeInfo.Code));
                }
                else
                {
                    context.stream.WriteByte((byte) GpTypeV18.Custom);
                    context.stream.WriteByte(customTypeInfo.Code);
                }
            }
            else if (context.writeCustomTypeId)
            {
                context.stream.WriteByte(customTypeInfo.Code);
            }

            // The serialized bytes are length-prefixed, so a reader can take exactly this many
            // bytes for the custom value.
            var serializedBytes = customTypeInfo.SerializeFunction(value);
            
            WriteIntLength(ref context, serializedBytes.Length);
            context.stream.Write(serializedBytes, 0, serializedBytes.Length);
        }

        /// <summary>
        /// Same tag and id rules as the CustomTypeInfo overload, but the payload is the
        /// RawCustomValue's Data, written as it is.
        /// </summary>
        private static void WriteCustomType(ref WriteContext context, RawCustomValue customType, bool writeType)
        {
            if (writeType)
            {
                if (customType.Code < 100)
                {
                    context.stream.WriteByte((byte) (ByteReaderConstV18.SlimCustomFirstTypeCode + customType.Code));
                }
                else
                {
                    context.stream.WriteByte((byte) GpTypeV18.Custom);
                    context.stream.WriteByte(customType.Code);
                }
            }

            else if (context.writeCustomTypeId)
            {
                context.stream.WriteByte(customType.Code);
            }

            WriteIntLength(ref context, customType.Data.Length);
            context.stream.Write(customType.Data, 0, customType.Data.Length);
        }

        /// <summary>
        /// Layout: TypedArray tag, element count, one code byte shared by all elements (written in
        /// full, with no slim form), then each serialized element with its own length prefix.
        /// </summary>
        private static void WriteCustomTypeArray(ref WriteContext context, CustomTypeInfo customTypeInfo, IList list)
        {
            context.stream.WriteByte((byte) GpTypeV18.TypedArray);
            WriteIntLength(ref context, list.Count);
            context.stream.WriteByte(customTypeInfo.Code);
            
            foreach (var item in list)
            {
                var serializedBytes = customTypeInfo.SerializeFunction(item);
                WriteIntLength(ref context, serializedBytes.Length);
                context.stream.Write(serializedBytes, 0, serializedBytes.Length);
            }
        }

        /// <summary>
        /// Writes an Array tag and count, then each RawCustomArray as a complete typed array.
        /// </summary>
        private static void WriteArrayOfRawCustomArray(ref WriteContext context, RawCustomArray[] array)
        {
            context.stream.WriteByte((byte) GpTypeV18.Array);
            int count = array.Length;
            WriteIntLength(ref context, count);
            for (int i = 0; i < count; i++)
            {
                // Each element carries its TypedArray byte, as every element of a nested array does.
                WriteCustomTypeArray(ref context, array[i]);
            }
        }

        /// <summary>
        /// The identifier byte can be left out when a surrounding header already declared it.
        /// Layout: count, code byte, then each element's bytes length-prefixed.
        /// </summary>
        private static void WriteCustomTypeArray(ref WriteContext context, RawCustomArray array, bool writeArrayIdentifier = true)
        {
            if (writeArrayIdentifier)
            {
                context.stream.WriteByte((byte) GpTypeV18.TypedArray);
            }

            WriteIntLength(ref context, array.Length);
            context.stream.WriteByte(array.Code);
            for (int i = 0; i < array.Length; i++)
            {
                WriteIntLength(ref context, array[i].Length);
                context.stream.Write(array[i], 0, array[i].Length);
            }
        }

        /// <summary>
        /// Writes one Array byte per extra level of nesting, then the innermost element code
        /// combined with the Array flag. Example: for int[][] the element type int[] yields one
        /// Array byte, then CompressedInt | Array. Returns false when the innermost type is
        /// Unknown.
        /// </summary>
        private static bool WriteArrayHeader(ref WriteContext context, Type type)
        {
            Type subtype = type.GetElementType();
            while (subtype.IsArray)
            {
                context.stream.WriteByte((byte) GpTypeV18.Array);
                subtype = subtype.GetElementType();
            }
            
            var code = GetGpType(subtype);
            if (code == GpTypeV18.Unknown)
                return false;
            
            context.stream.WriteByte((byte) (code | GpTypeV18.Array));
            return true;
        }

        /// <summary>
        /// Count, then each pair through the delegates the header chose.
        /// </summary>
        private static void WriteDictionaryElements(ref WriteContext context, IDictionary dictionary, WriteDelegate keyWriteDelegate, WriteDelegate valueWriteDelegate, int depth)
        {
            WriteIntLength(ref context, dictionary.Count);
            foreach (DictionaryEntry entry in dictionary)
            {
                keyWriteDelegate(ref context, entry.Key, depth + 1);
                valueWriteDelegate(ref context, entry.Value, depth + 1);
            }

            // Clears the custom type a dictionary header set, so later values look up their own
            // type again; this must happen after every element is written.
            context.CustomTypeInfo = null;
        }

        private static void WriteDictionary(ref WriteContext context, object dict, int depth)
        {
            // Registered under the Dictionary tag: header with key and value types first, then the
            // elements.
            WriteDictionaryHeader(ref context, dict.GetType(), out var keyWriteDelegate, out var valueWriteDelegate, depth);

            var dictionary = (IDictionary) dict;
            
            WriteDictionaryElements(ref context, dictionary, keyWriteDelegate, valueWriteDelegate, depth);
        }

        /// <summary>
        /// Used for dictionaries nested as values, whose key and value types were already declared
        /// by the outer header, so only the count and pairs are written.
        /// </summary>
        private static void WriteDictionaryWithoutHeader(ref WriteContext context, object dict, int depth)
        {
            GetDictionaryDelegates(dict.GetType(), out var keyWriteDelegate, out var valueWriteDelegate);

            var dictionary = (IDictionary) dict;
            WriteDictionaryElements(ref context, dictionary, keyWriteDelegate, valueWriteDelegate, depth);
        }

        /// <summary>
        /// Makes the same delegate choice as WriteDictionaryHeader without writing any bytes. Keys
        /// must be object, a primitive or string; values must be object or have a registered
        /// writer. Anything else throws.
        /// </summary>
        private static void GetDictionaryDelegates(Type type, out WriteDelegate keyWriteDelegate, out WriteDelegate valueWriteDelegate)
        {
            var genericTypeArguments = type.GetGenericArguments();
            if (genericTypeArguments[0] == TypesTable.TypeOfObject)
            {
                keyWriteDelegate = Write;
            }
            else if (genericTypeArguments[0].IsPrimitive || genericTypeArguments[0] == TypesTable.TypeOfString)
            {
                var code = GetGpType(genericTypeArguments[0]);
                keyWriteDelegate = writeMethods[(byte) code];
                if (keyWriteDelegate == null)
                    throw new InvalidDataException("Unexpected - cannot serialize Dictionary with key type: " + genericTypeArguments[0]);
            }
            else
            {
                throw new InvalidDataException("Unexpected - cannot serialize Dictionary with key type: " + genericTypeArguments[0]);
            }

            if (genericTypeArguments[1] == TypesTable.TypeOfObject)
            {
                valueWriteDelegate = Write;
            }
            else
            {
                var code = GetGpType(genericTypeArguments[1]);
                valueWriteDelegate = writeMethods[(byte) code];
                if (valueWriteDelegate == null)
                    throw new InvalidDataException("Unexpected - cannot serialize Dictionary with value type: " + genericTypeArguments[1]);

                if (code == GpTypeV18.Dictionary)
                    valueWriteDelegate = WriteDictionaryWithoutHeader;
            }
        }

        /// <summary>
        /// Header rules: key byte 0 means each key carries its own tag; otherwise it is the key's
        /// GpType code and keys are written bare. The value part is 0 for object, array codes via
        /// WriteArrayType, a slim or Custom code for registered custom types, or the value's GpType
        /// code. Example: Dictionary&lt;string,int&gt; writes String, then CompressedInt.
        /// </summary>
        private static void WriteDictionaryHeader(ref WriteContext context, Type type, out WriteDelegate keyWriteDelegate, out WriteDelegate valueWriteDelegate, int depth)
        {
            GlobalProtocolTraits.CheckDepth(depth);

            var genericTypeArguments = type.GetGenericArguments();
            if (genericTypeArguments[0] == TypesTable.TypeOfObject)
            {
                context.stream.WriteByte(0);
                keyWriteDelegate = Write;
            }
            else if (genericTypeArguments[0].IsPrimitive || genericTypeArguments[0] == TypesTable.TypeOfString)
            {
                var code = GetGpType(genericTypeArguments[0]);
                keyWriteDelegate = writeMethods[(byte) code];
                if (keyWriteDelegate == null)
                    throw new InvalidDataException("Unexpected - cannot serialize Dictionary with key type: " + genericTypeArguments[0]);

                context.stream.WriteByte((byte) code);
            }
            else
            {
                throw new InvalidDataException("Unexpected - cannot serialize Dictionary with key type: " + genericTypeArguments[0]);
            }

            if (genericTypeArguments[1] == TypesTable.TypeOfObject)
            {
                context.stream.WriteByte(0);
                valueWriteDelegate = Write;
                return;
            }

            // Array value types write their own code sequence and choose their own delegate in
            // WriteArrayType.
            if (genericTypeArguments[1].IsArray)
            {
                if (!WriteArrayType(ref context, genericTypeArguments[1], out valueWriteDelegate))
                    throw new InvalidDataException("Unexpected - cannot serialize Dictionary with value type: " + genericTypeArguments[1]);
                return;
            }

            var valueCode = GetGpType(genericTypeArguments[1]);
            if (valueCode == GpTypeV18.Unknown)
            {
                // Declared value types that GetGpType cannot map are accepted only if the custom
                // type cache knows them.
                if (CustomTypeCache.Instance.TryGetCustomTypeInfo(genericTypeArguments[1], context.privateCustomTypeCache, out var customTypeInfo))
                {
                    if (customTypeInfo.Code < 100)
                        context.stream.WriteByte((byte)(ByteReaderConstV18.SlimCustomFirstTypeCode + customTypeInfo.Code));
                    else
                    {
                        context.stream.WriteByte((byte) GpTypeV18.Custom);
                        context.stream.WriteByte(customTypeInfo.Code);
                    }

                    // State for the element writes: ValueType and CustomTypeInfo let
                    // WriteCustomType skip the cache search for every value, and writeCustomTypeId
                    // is false because the id is already in this header. WriteDictionaryElements
                    // clears CustomTypeInfo afterwards.
                    context.ValueType = genericTypeArguments[1];
                    context.CustomTypeInfo = customTypeInfo;
                    context.writeCustomTypeId = false;
                    valueWriteDelegate = WriteCustomTypeNoTypeInfo;
                    return;
                }

                throw new InvalidDataException("Unexpected - cannot serialize Dictionary with value type: " + genericTypeArguments[1]);
            }

            valueWriteDelegate = writeMethods[(byte) valueCode];
            if (valueWriteDelegate == null)
                throw new InvalidDataException("Unexpected - cannot serialize Dictionary with value type: " + genericTypeArguments[1]);

            else
            {
                if (valueCode == GpTypeV18.Array)
                {
                    if (!WriteArrayHeader(ref context, genericTypeArguments[1]))
                        throw new InvalidDataException("Unexpected - cannot serialize Dictionary with value type: " + genericTypeArguments[1]);
                }
                else if (valueCode == GpTypeV18.Dictionary)
                {
                    context.stream.WriteByte((byte) valueCode);
                    // The inner dictionary's key and value codes follow directly after the
                    // Dictionary byte; the delegates this inner call returns are not used here.
                    WriteDictionaryHeader(ref context, genericTypeArguments[1], out var keyDelegate, out var valueDelegate, depth);
                }
                else if (valueCode == GpTypeV18.Custom)
                    throw new InvalidDataException("Unexpected - cannot serialize Dictionary with value type: " + genericTypeArguments[1]);
                else
                    context.stream.WriteByte((byte) valueCode);
            }
        }

        /// <summary>
        /// Works out the header bytes and value writer for array-typed dictionary values. Jagged
        /// arrays get one Array byte per level plus the innermost code with the Array flag, and are
        /// written by WriteArrayInArray. Primitive arrays look up a writer under the combined byte
        /// and fail if none is registered. String, object and Hashtable arrays use their own array
        /// tags; any other element type returns false.
        /// </summary>
        private static bool WriteArrayType(ref WriteContext context, Type type, out WriteDelegate writeDelegate)
        {
            var subtype = type.GetElementType();
            if (subtype == null)
                throw new InvalidDataException("Unexpected - cannot serialize array with type: " + type);

            if (subtype.IsArray)
            {
                while (subtype != null && subtype.IsArray)
                {
                    context.stream.WriteByte((byte) GpTypeV18.Array);
                    subtype = subtype.GetElementType();
                }

                var code = (byte) ((byte) GetGpType(Type.GetTypeCode(subtype)) | (byte) GpTypeV18.Array);
                context.stream.WriteByte(code);
                writeDelegate = WriteArrayInArray;
                return true;
            }

            if (subtype.IsPrimitive)
            {
                var code = (byte) ((byte) GetGpType(Type.GetTypeCode(subtype)) | (byte) GpTypeV18.Array);
                context.stream.WriteByte(code);
                writeDelegate = writeMethods[code];
                return writeDelegate != null;
            }

            if (subtype == TypesTable.TypeOfString)
            {
                context.stream.WriteByte((byte) GpTypeV18.StringArray);
                writeDelegate = WriteStringArray;
                return true;
            }

            if (subtype == TypesTable.TypeOfObject)
            {
                context.stream.WriteByte((byte) GpTypeV18.ObjectArray);
                writeDelegate = WriteObjectArray;
                return true;
            }

            if (subtype == TypesTable.TypeOfHashtable)
            {
                context.stream.WriteByte((byte) GpTypeV18.HashtableArray);
                writeDelegate = WriteHashtableArray;
                return true;
            }

            writeDelegate = null;
            return false;
        }

        #region Fixed Formats

        /// <summary>
        /// Tags carry both the size and the sign. Zero is CompressedInt0 alone. A magnitude up to
        /// 255 is written as CompressedIntByte + sign and one byte; up to 65535 as
        /// CompressedIntShort + sign and two bytes, low byte first; anything larger as a
        /// CompressedInt tag and a zigzag varint. Examples: -5 gives CompressedIntByte + 1, then
        /// 05; 300 gives CompressedIntShort, then 2C 01.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static void WriteVarInt32(ref WriteContext context, int value)
        {
            if (value == 0)
            {
                context.stream.WriteByte((byte) GpTypeV18.CompressedInt0);
                return;
            }

            // mask is 0 for non-negative values and -1 for negative ones, so (value ^ mask) - mask
            // is the absolute value; for int.MinValue it wraps in the default unchecked context
            // and reads as 2147483648 once cast to uint.
            int mask = value >> 31;
            uint magnitude = (uint) ((value ^ mask) - mask);
            // signBit is 1 only for negative values and is added to the base code, so the negative
            // form of each tag is the code right after the positive one.
            byte signBit = (byte) ((uint) value >> 31);

            if (magnitude <= byte.MaxValue)
            {
                context.buffer[0] = (byte) ((byte) GpTypeV18.CompressedIntByte + signBit);
                context.buffer[1] = (byte) magnitude;
                context.stream.Write(context.buffer, 0, 2);
                return;
            }

            if (magnitude <= ushort.MaxValue)
            {
                context.buffer[0] = (byte) ((byte) GpTypeV18.CompressedIntShort + signBit);
                context.buffer[1] = (byte) magnitude;
                context.buffer[2] = (byte) (magnitude >> 8);
                context.stream.Write(context.buffer, 0, 3);
                return;
            }

            // Magnitudes above 65535 take the tag plus 3 to 5 zigzag varint bytes.
            context.stream.WriteByte((byte) GpTypeV18.CompressedInt);
            WriteCompressedInt32(ref context, value);
        }

        private static void WriteCompressedInt32(ref WriteContext context, object value, int depth)
        {
            WriteCompressedInt32(ref context, (int) value);
        }

        private static void WriteCompressedInt32(ref WriteContext context, int value)
        {
            var zigzag = EncodeZigZag32(value);
            WriteCompressedUInt32(ref context, zigzag);
        }

        /// <summary>
        /// Lengths and counts are written as unsigned varints without zigzag.
        /// </summary>
        private static void WriteIntLength(ref WriteContext context, int length)
        {
            WriteCompressedUInt32(ref context, (uint)length);
        }

        /// <summary>
        /// Same scheme as WriteVarInt32 with the long tags: CompressedLong0, CompressedLongByte or
        /// CompressedLongShort plus sign, otherwise a CompressedLong tag and up to 10 zigzag varint
        /// bytes.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static void WriteVarInt64(ref WriteContext context, long value)
        {
            if (value == 0)
            {
                context.stream.WriteByte((byte) GpTypeV18.CompressedLong0);
                return;
            }

            long mask = value >> 63;
            ulong magnitude = (ulong) ((value ^ mask) - mask);
            byte signBit = (byte) ((ulong) value >> 63);

            if (magnitude <= byte.MaxValue)
            {
                context.buffer[0] = (byte) ((byte) GpTypeV18.CompressedLongByte + signBit);
                context.buffer[1] = (byte) magnitude;
                context.stream.Write(context.buffer, 0, 2);
                return;
            }

            if (magnitude <= ushort.MaxValue)
            {
                context.buffer[0] = (byte) ((byte) GpTypeV18.CompressedLongShort + signBit);
                context.buffer[1] = (byte) magnitude;
                context.buffer[2] = (byte) (magnitude >> 8);
                context.stream.Write(context.buffer, 0, 3);
                return;
            }

            context.stream.WriteByte((byte) GpTypeV18.CompressedLong);
            WriteCompressedInt64(ref context, value);
        }

        private static void WriteCompressedInt64(ref WriteContext context, object value, int depth)
        {
            WriteCompressedInt64(ref context, (long) value);
        }

        private static void WriteCompressedInt64(ref WriteContext context, long value)
        {
            var encodedValue = EncodeZigZag64(value);
            WriteCompressedUInt64(ref context, encodedValue);
        }

        /// <summary>
        /// Emits 7 bits per byte, lowest group first, and sets the high bit on every byte except
        /// the last. Example: 300 gives AC 02. It builds the bytes in context.buffer, which must
        /// hold at least 5 bytes.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static void WriteCompressedUInt32(ref WriteContext context, uint val)
        {
            byte[] buffer = context.buffer;

            int index = 0;
            buffer[index] = (byte)(val & 0b_0111_1111);
            val >>= 7;
            while (val > 0)
            {
                buffer[index] |= 0b_1000_0000;
                buffer[++index] = (byte) (val & 0b_0111_1111);
                val >>= 7;
            }

            context.stream.Write(buffer, 0, index+1);
        }

        /// <summary>
        /// Same scheme for 64 bits, needing up to 10 bytes of context.buffer.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static void WriteCompressedUInt64(ref WriteContext context, ulong val)
        {
            byte[] buffer = context.buffer;

            int index = 0;
            buffer[index] = (byte)(val & 0b_0111_1111);
            val >>= 7;
            while (val > 0)
            {
                buffer[index] |= 0b_1000_0000;
                buffer[++index] = (byte) (val & 0b_0111_1111);
                val >>= 7;
            }

            context.stream.Write(buffer, 0, index+1);
        }
        
        [System.Security.SecuritySafeCritical]
        private static void WriteCompressedInt32(byte[] buffer, int value, ref int position)
        {
            var zigzag = EncodeZigZag32(value);
            WriteCompressedUInt32(buffer, zigzag, ref position);
        }

        /// <summary>
        /// Writes into a caller-sized buffer, with the same byte layout as the stream overload.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static void WriteCompressedUInt32(byte[] buffer, uint value, ref int position)
        {
            buffer[position] = (byte)(value & 0b_0111_1111);
            value >>= 7;
            while (value > 0)
            {
                buffer[position] |= 0b_1000_0000;
                buffer[++position] = (byte) (value & 0b_0111_1111);
                value >>= 7;
            }
            // Leaves position just past the last byte, ready for the next value; starting from 0
            // it equals the number of bytes the array writers pass to stream.Write.
            ++position;
        }

        [System.Security.SecuritySafeCritical]
        private static void WriteCompressedInt64(byte[] buffer, long value, ref int position)
        {
            var zigzag = EncodeZigZag64(value);
            WriteCompressedUInt64(buffer, zigzag, ref position);
        }

        /// <summary>
        /// 64-bit form of the buffer writer; the caller must leave room for up to 10 bytes.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static void WriteCompressedUInt64(byte[] buffer, ulong val, ref int pos)
        {
            buffer[pos] = (byte)(val & 0b_0111_1111);
            val >>= 7;
            while (val > 0)
            {
                buffer[pos] |= 0b_1000_0000;
                buffer[++pos] = (byte) (val & 0b_0111_1111); 
                val >>= 7;
            }
            ++pos;
        }

        /// <summary>
        /// Maps 0, -1, 1, -2, 2 to 0, 1, 2, 3, 4, so small negative numbers also get short varints:
        /// -1 becomes (-2) ^ (-1) = 1.
        /// </summary>
        private static uint EncodeZigZag32(int value)
        {
            return (uint) ((value << 1) ^ (value >> 31));
        }

        /// <summary>
        /// Same mapping for 64 bits; the arithmetic shift by 63 yields all ones for negative values
        /// and zero otherwise.
        /// </summary>
        private static ulong EncodeZigZag64(long value)
        {
            return (ulong) ((value << 1) ^ (value >> 63));
        }

        #endregion
    }
}
