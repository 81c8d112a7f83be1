/*
 * Serializes values and message bodies for GpBinary 1.6 as the mirror image of GpBinaryByteReader.
 * Write emits a value's type descriptor through WriteType and then its body through WriteBody.
 * WriteBody writes elements of typed arrays, dictionaries and hashtables as bare bodies against
 * their declared types, and only elements declared as object become whole values. The message
 * methods write their fixed header fields and then WriteParameters, which goes back to Write for
 * each value. Custom types are looked up first in the context's private cache, then the global
 * one, and every whole value passes GlobalProtocolTraits.CheckDepth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExitGames.IO;
using Photon.SocketServer.Rpc.ValueTypes;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryByte
{
    /// <summary>
    /// Writes values and message bodies of the GpBinary 1.6 protocol, big-endian. A value is its
    /// type and then its body. The type is a <see cref="GpType"/> code; Array is followed by the
    /// element type, Dictionary by the key and value types, Custom by the custom type code. Unknown
    /// stands for object: each element of that type is a whole value. Strings, hashtables,
    /// dictionaries, string and object arrays and parameters have 2-byte counts, byte, int and typed
    /// arrays and custom values 4-byte lengths.
    /// </summary>
    internal static class GpBinaryByteWriter
    {
        public static void Write(ref WriteContext context, object value, int depth)
        {
            // The depth check runs for each whole value. Each nested value or parameter adds one
            // step.
            GlobalProtocolTraits.CheckDepth(depth);
            if (value == null)
            {
                // Null is a lone code with no body, which the reader maps to a null value.
                BigEndianBinaryWriter.WriteByte(context.stream, (byte)GpType.Null);
                return;
            }

            var type = value.GetType();
            // The returned code decides the body layout, so type and body always agree.
            var gpType = WriteType(ref context, type, value);
            WriteBody(ref context, gpType, type, value, depth);
        }

        /// <summary>
        /// Layout: operation code, parameters.
        /// </summary>
        public static void WriteOperationRequest(ref WriteContext context, OperationRequest operationRequest, int depth = 0)
        {
            BigEndianBinaryWriter.WriteByte(context.stream, operationRequest.OperationCode);
            WriteParameters(ref context, operationRequest.Parameters, depth);
        }

        /// <summary>
        /// Layout: operation code, return code, debug message (a String or Null value), parameters.
        /// </summary>
        public static void WriteOperationResponse(ref WriteContext context, OperationResponse operationResponse, int depth = 0)
        {
            BigEndianBinaryWriter.WriteByte(context.stream, operationResponse.OperationCode);
            BigEndianBinaryWriter.WriteInt16(context.stream, operationResponse.ReturnCode);
            // Written as a whole value one step deeper, so a null debug message costs just the
            // Null code.
            Write(ref context, operationResponse.DebugMessage, depth + 1);
            WriteParameters(ref context, operationResponse.Parameters, depth);
        }

        /// <summary>
        /// Layout: event code, parameters.
        /// </summary>
        public static void WriteEventData(ref WriteContext context, IEventData eventData, int depth = 0)
        {
            BigEndianBinaryWriter.WriteByte(context.stream, eventData.Code);
            WriteParameters(ref context, eventData.Parameters, depth);
        }

        /// <summary>
        /// Layout: code (2 bytes), message (a String or Null value), parameters.
        /// </summary>
        public static void WriteDisconnectMessage(ref WriteContext context, DisconnectMessage message, int depth = 0)
        {
            BigEndianBinaryWriter.WriteInt16(context.stream, message.Code);
            Write(ref context, message.Message, depth + 1);
            WriteParameters(ref context, message.Parameters, depth);
        }

        /// <summary>
        /// Layout: count, then each key byte and value. Null parameters are written as a count of 0.
        /// </summary>
        private static void WriteParameters(ref WriteContext context, Dictionary<byte, object> parameters, int depth)
        {
            // A null dictionary writes a count of 0, which reads back as an empty dictionary.
            WriteCount(context.stream, parameters?.Count ?? 0);
            if (parameters == null)
            {
                return;
            }

            foreach (var parameter in parameters)
            {
                BigEndianBinaryWriter.WriteByte(context.stream, parameter.Key);
                Write(ref context, parameter.Value, depth + 1);
            }
        }

        /// <summary>
        /// int[] and string[] have codes of their own, custom types registered in a cache are Custom.
        /// </summary>
        private static GpType GetGpType(ref WriteContext context, Type type)
        {
            // The converter's code is refined here. int[] becomes IntegerArray, with a 4-byte
            // count and raw ints. string[] becomes StringArray, with a 2-byte count and
            // length-prefixed strings. A type the converter does not know becomes Custom if either
            // cache holds it.
            var gpType = GpBinaryByteTypeConverter.GetGpType(type);
            if (gpType == GpType.Array)
            {
                var elementType = type.GetElementType();
                if (elementType == TypesTable.TypeOfInt)
                {
                    return GpType.IntegerArray;
                }

                if (elementType == TypesTable.TypeOfString)
                {
                    return GpType.StringArray;
                }
            }
            else if (gpType == GpType.Unknown && CustomTypeCache.Instance.TryGetCustomTypeInfo(type, context.privateCustomTypeCache, out _))
            {
                return GpType.Custom;
            }

            return gpType;
        }

        /// <summary>
        /// Writes the type of a value or, with value null, the declared type of elements.
        /// </summary>
        private static GpType WriteType(ref WriteContext context, Type type, object value)
        {
            var gpType = GetGpType(ref context, type);
            // Unknown is allowed only as a declared element type of object, where each element is
            // then written as a whole value. An unknown runtime type, or an unregistered declared
            // element type, throws.
            if (gpType == GpType.Unknown && (value != null || type != TypesTable.TypeOfObject))
            {
                throw new InvalidDataException("cannot serialize(): " + type);
            }

            BigEndianBinaryWriter.WriteByte(context.stream, (byte)gpType);
            switch (gpType)
            {
                case GpType.Array:
                    // Element types are written with a null value, so a custom element type takes
                    // its code from the cache and never from a raw value.
                    WriteType(ref context, type.GetElementType(), null);
                    break;
                case GpType.Dictionary:
                    var arguments = type.GetGenericArguments();
                    WriteType(ref context, arguments[0], null);
                    WriteType(ref context, arguments[1], null);
                    break;
                case GpType.Custom:
                    // A RawCustomValue keeps the code it was read with. Other custom values use
                    // their registered code.
                    BigEndianBinaryWriter.WriteByte(context.stream, value is RawCustomValue raw ? raw.Code : GetCustomTypeInfo(ref context, type).Code);
                    break;
            }

            return gpType;
        }

        private static void WriteBody(ref WriteContext context, GpType gpType, Type type, object value, int depth)
        {
            var stream = context.stream;
            switch (gpType)
            {
                case GpType.Unknown:
                    // For elements declared as object, this writes the full type and body,
                    // matching the reader's Unknown entry.
                    Write(ref context, value, depth);
                    return;
                case GpType.Boolean:
                    BigEndianBinaryWriter.WriteByte(stream, (bool)value ? (byte)1 : (byte)0);
                    return;
                case GpType.Byte:
                    // An sbyte is reinterpreted as a byte, so -1 is sent as 255 and reads back as
                    // a byte.
                    BigEndianBinaryWriter.WriteByte(stream, value is sbyte signed ? unchecked((byte)signed) : (byte)value);
                    return;
                case GpType.Short:
                    BigEndianBinaryWriter.WriteInt16(stream, (short)value);
                    return;
                case GpType.Integer:
                    BigEndianBinaryWriter.WriteInt32(stream, (int)value);
                    return;
                case GpType.Long:
                    BigEndianBinaryWriter.WriteInt64(stream, (long)value);
                    return;
                case GpType.Float:
                    BigEndianBinaryWriter.WriteSingle(stream, (float)value);
                    return;
                case GpType.Double:
                    // A decimal is sent as a double.
                    BigEndianBinaryWriter.WriteDouble(stream, Convert.ToDouble(value));
                    return;
                case GpType.String:
                    WriteString(stream, (string)value);
                    return;
                case GpType.ByteArray:
                    var bytes = (byte[])value;
                    // Byte arrays use a 4-byte length, so they are not bound by the 2-byte count
                    // limit.
                    BigEndianBinaryWriter.WriteInt32(stream, bytes.Length);
                    stream.Write(bytes, 0, bytes.Length);
                    return;
                case GpType.IntegerArray:
                    var ints = (int[])value;
                    BigEndianBinaryWriter.WriteInt32(stream, ints.Length);
                    foreach (var item in ints)
                    {
                        BigEndianBinaryWriter.WriteInt32(stream, item);
                    }

                    return;
                case GpType.StringArray:
                    var strings = (string[])value;
                    // A 2-byte element count, then each string with its own 2-byte byte length.
                    WriteCount(stream, strings.Length);
                    foreach (var item in strings)
                    {
                        WriteString(stream, item);
                    }

                    return;
                case GpType.ObjectArray:
                    // Each element is a whole value with its own type code.
                    var list = (IList)value;
                    WriteCount(stream, list.Count);
                    foreach (var item in list)
                    {
                        Write(ref context, item, depth + 1);
                    }

                    return;
                case GpType.Array:
                    var array = (Array)value;
                    var elementType = type.GetElementType();
                    // The element code is resolved once, and elements are written as bare bodies.
                    // For example, a float[] of two items is written as Array, Float, a 4-byte
                    // count of 2, then two 4-byte singles.
                    var elementGpType = GetGpType(ref context, elementType);
                    BigEndianBinaryWriter.WriteInt32(stream, array.Length);
                    foreach (var item in array)
                    {
                        WriteBody(ref context, elementGpType, elementType, item, depth + 1);
                    }

                    return;
                case GpType.Hashtable:
                case GpType.Dictionary:
                    // A Hashtable is treated as object to object, so each key and each value
                    // becomes a whole value through the Unknown case.
                    var arguments = gpType == GpType.Dictionary ? type.GetGenericArguments() : new[] { TypesTable.TypeOfObject, TypesTable.TypeOfObject };
                    var keyGpType = GetGpType(ref context, arguments[0]);
                    var valueGpType = GetGpType(ref context, arguments[1]);
                    var dictionary = (IDictionary)value;
                    WriteCount(stream, dictionary.Count);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        WriteBody(ref context, keyGpType, arguments[0], entry.Key, depth + 1);
                        WriteBody(ref context, valueGpType, arguments[1], entry.Value, depth + 1);
                    }

                    return;
                case GpType.Custom:
                    // A RawCustomValue is written back with its stored bytes unchanged.
                    var data = value is RawCustomValue raw ? raw.Data : GetCustomTypeInfo(ref context, type).SerializeFunction(value);
                    BigEndianBinaryWriter.WriteInt32(stream, data.Length);
                    stream.Write(data, 0, data.Length);
                    return;
                case GpType.EventData:
                    // Nested messages keep the current depth; their parameters add the next step.
                    WriteEventData(ref context, (IEventData)value, depth);
                    return;
                case GpType.OperationRequest:
                    WriteOperationRequest(ref context, (OperationRequest)value, depth);
                    return;
                case GpType.OperationResponse:
                    WriteOperationResponse(ref context, (OperationResponse)value, depth);
                    return;
                case GpType.DisconnectMessage:
                    WriteDisconnectMessage(ref context, (DisconnectMessage)value, depth);
                    return;
            }
        }

        private static CustomTypeInfo GetCustomTypeInfo(ref WriteContext context, Type type)
        {
            if (!CustomTypeCache.Instance.TryGetCustomTypeInfo(type, context.privateCustomTypeCache, out var customTypeInfo))
            {
                throw new InvalidDataException("cannot serialize(): " + type);
            }

            return customTypeInfo;
        }

        /// <summary>
        /// The length counts UTF-8 bytes.
        /// </summary>
        private static void WriteString(Stream stream, string value)
        {
            // The count is in UTF-8 bytes, so "é" is written with a count of 2.
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteCount(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteCount(Stream stream, int count)
        {
            // More than 32767 elements or bytes throws, for example a 40000-character ASCII
            // string. Bytes written earlier for the enclosing value stay in the stream.
            if (count > short.MaxValue)
            {
                throw new InvalidDataException(string.Format("can not serialize {0} elements, the limit is {1}", count, short.MaxValue));
            }

            BigEndianBinaryWriter.WriteInt16(stream, (short)count);
        }
    }
}
