/*
 * Holds shared static Type objects for primitives, arrays, collections, message classes and raw
 * custom wrappers. Other code can compare a value's type against these fields without repeating
 * typeof expressions. The values are fixed at type initialization and never change.
 */
using Photon.SocketServer.Rpc.Reflection;
using Photon.SocketServer.Rpc.ValueTypes;
using System;
using System.Collections;
using System.Collections.Generic;

#nullable disable

namespace Photon.SocketServer.Rpc
{
    internal static class TypesTable
    {
        public static readonly Type TypeOfInt64Array = typeof(long[]);
        public static readonly Type TypeOfInt32Array = typeof(int[]);
        public static readonly Type TypeOfShortArray = typeof(short[]);
        public static readonly Type TypeOfOperationResponse = typeof(OperationResponse);

        public static readonly Type TypeOfOperationRequest = typeof(OperationRequest);
        public static readonly Type TypeOfEventData = typeof(EventData);
        public static readonly Type TypeOfByteArray = typeof(byte[]);
        public static readonly Type TypeOfArrayList = typeof(ArrayList);
        public static readonly Type TypeOfHashtable = typeof(Hashtable);

        public static readonly Type TypeOfString = typeof(string);
        public static readonly Type TypeOfShort = typeof(short);
        public static readonly Type TypeOfLong = typeof(long);
        public static readonly Type TypeOfInt = typeof(int);
        public static readonly Type TypeOfFloat = typeof(float);
        public static readonly Type TypeOfDouble = typeof(double);
        public static readonly Type TypeOfByte = typeof(byte);
        public static readonly Type TypeOfBool = typeof(bool);

        public static readonly Type TypeOfBoolArray = typeof(bool[]);
        public static readonly Type TypeOfObject = typeof(object);
        public static readonly Type TypeOfObjectArray = typeof(object[]);
        public static readonly Type TypeOfDoubleArray = typeof(double[]);
        public static readonly Type TypeOfFloatArray = typeof(float[]);
        public static readonly Type TypeOfStringArray = typeof(string[]);

        public static readonly Type TypeOfHashtableArray = typeof(Hashtable[]);
        /// <summary>
        /// TypeOfDictionary and TypeOfList are open generic definitions, so a constructed type such
        /// as Dictionary&lt;string, object&gt; equals them only after GetGenericTypeDefinition.
        /// </summary>
        public static readonly Type TypeOfDictionary = typeof(Dictionary<,>);
        public static readonly Type TypeOfList = typeof(List<>);
        public static readonly Type TypeOfIList = typeof(IList);
        /// <summary>
        /// An array of the open Dictionary definition is never equal to a constructed array type
        /// such as Dictionary&lt;byte, object&gt;[].
        /// </summary>
        public static readonly Type TypeOfDictionaryArray = typeof(Dictionary<,>).MakeArrayType();
        public static readonly Type TypeOfGuid = typeof(Guid);

        public static readonly Type TypeOfRawCustomValue = typeof(RawCustomValue);
        public static readonly Type TypeOfRawCustomArray = typeof(RawCustomArray);

        public static readonly Type TypeOfDecimal = typeof(decimal);
        /// <summary>
        /// Equality with this field matches System.Array itself and not a concrete array type such
        /// as int[].
        /// </summary>
        public static readonly Type TypeOfArray = typeof(Array);

        public static readonly Type TypeOfDisconnectMessage = typeof(SocketServer.Rpc.Protocols.DisconnectMessage);
    }
}
