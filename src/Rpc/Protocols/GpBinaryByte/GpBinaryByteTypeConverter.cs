/*
 * Maps between GpType codes, CLR types and per-type byte sizes. The first GetClrArrayType overload
 * covers ObjectArray and StringArray but not Array. The overload with a size covers Array but not
 * ObjectArray or StringArray, and it sets size only for some cases. GetGpType(Type) first tries
 * the TypeCode mapping and then checks specific types in a fixed order. GetGpTypeSize falls back
 * to 1 for any code it does not list.
 */
using System;

namespace Photon.SocketServer.Rpc.Protocols.GpBinaryByte
{
	using Photon.SocketServer.Annotations;

	internal static class GpBinaryByteTypeConverter
	{
		/// <summary>
		/// Returns null for codes not listed, such as Array, Dictionary or Null.
		/// </summary>
		[CanBeNull]
		public static Type GetClrArrayType(GpType gpType)
		{
			switch (gpType)
			{
				case GpType.Boolean:
					return TypesTable.TypeOfBool;
				case GpType.Byte:
					return TypesTable.TypeOfByte;
				case GpType.Double:
					return TypesTable.TypeOfDouble;
				case GpType.Float:
					return TypesTable.TypeOfFloat;
				case GpType.Integer:
					return TypesTable.TypeOfInt;
				case GpType.Long:
					return TypesTable.TypeOfLong;
				case GpType.Short:
					return TypesTable.TypeOfShort;
				case GpType.String:
					return TypesTable.TypeOfString;
				case GpType.Hashtable:
					return TypesTable.TypeOfHashtable;
				case GpType.ByteArray:
					return TypesTable.TypeOfByteArray;
				case GpType.EventData:
					return TypesTable.TypeOfEventData;
				case GpType.OperationRequest:
					return TypesTable.TypeOfOperationRequest;
				case GpType.OperationResponse:
					return TypesTable.TypeOfOperationResponse;
				case GpType.ObjectArray:
					return TypesTable.TypeOfObjectArray;
				case GpType.StringArray:
					return TypesTable.TypeOfStringArray;
				default:
					return null;
			}
		}

		/// <summary>
		/// For ByteArray, EventData, OperationRequest, OperationResponse and any unlisted code,
		/// size is left unchanged, so the caller's previous value remains.
		/// </summary>
		public static Type GetClrArrayType(GpType gpType, ref int size)
		{
			switch (gpType)
			{
				case GpType.Boolean:
					size = 1;
					return TypesTable.TypeOfBool;
				case GpType.Byte:
					size = 1;
					return TypesTable.TypeOfByte;
				case GpType.Double:
					size = 8;
					return TypesTable.TypeOfDouble;
				case GpType.Float:
					size = 4;
					return TypesTable.TypeOfFloat;
				case GpType.Integer:
					size = 4;
					return TypesTable.TypeOfInt;
				case GpType.Long:
					size = 8;
					return TypesTable.TypeOfLong;
				case GpType.Short:
					size = 2;
					return TypesTable.TypeOfShort;
				case GpType.String:
					size = 2;
					return TypesTable.TypeOfString;
				case GpType.Hashtable:
					size = 2;
					return TypesTable.TypeOfHashtable;
				case GpType.ByteArray:
					return TypesTable.TypeOfByteArray;
				case GpType.Array:
					size = 3;
					return TypesTable.TypeOfArray;
				case GpType.EventData:
					return TypesTable.TypeOfEventData;
				case GpType.OperationRequest:
					return TypesTable.TypeOfOperationRequest;
				case GpType.OperationResponse:
					return TypesTable.TypeOfOperationResponse;
				default:
					return null;
			}
		}

		public static GpType GetGpType(TypeCode typeCode)
		{
			switch (typeCode)
			{
				case TypeCode.Boolean:
					return GpType.Boolean;
				// SByte maps to Byte and Decimal maps to Double. UInt16, UInt32, UInt64, Char and
				// DateTime fall through to Unknown.
				case TypeCode.SByte:
				case TypeCode.Byte:
					return GpType.Byte;
				case TypeCode.Int16:
					return GpType.Short;
				case TypeCode.Int32:
					return GpType.Integer;
				case TypeCode.Int64:
					return GpType.Long;
				case TypeCode.String:
					return GpType.String;
				case TypeCode.Single:
					return GpType.Float;
				case TypeCode.Double:
				case TypeCode.Decimal:
					return GpType.Double;
				default:
					return GpType.Unknown;
			}
		}

		public static GpType GetGpType(Type type)
		{
			if (type == null)
			{
				return GpType.Null;
			}

			// For enums, Type.GetTypeCode returns the underlying type's code, so an int-based enum
			// maps to Integer here.
			var gpType = GetGpType(Type.GetTypeCode(type));
			if (gpType != GpType.Unknown)
			{
				return gpType;
			}

			if (type == TypesTable.TypeOfHashtable)
			{
				return GpType.Hashtable;
			}

			// This accepts any IEventData implementation, while the checks around it require exact
			// types.
			if (typeof(IEventData).IsAssignableFrom(type))
			{
				return GpType.EventData;
			}

			if (type == TypesTable.TypeOfOperationResponse)
			{
				return GpType.OperationResponse;
			}

			if (type == TypesTable.TypeOfOperationRequest)
			{
				return GpType.OperationRequest;
			}

			if (type == TypesTable.TypeOfDisconnectMessage)
			{
				return GpType.DisconnectMessage;
			}

			// Arrays are tested before IList, because arrays implement IList. byte[] maps to
			// ByteArray and object[] to ObjectArray, while any other array, including int[] and
			// string[], maps to Array.
			if (type.IsArray)
			{
				var elementType = type.GetElementType();
				if (elementType == TypesTable.TypeOfByte)
				{
					return GpType.ByteArray;
				}

				if (elementType == TypesTable.TypeOfObject)
				{
					return GpType.ObjectArray;
				}

				return GpType.Array;
			}

			// Reached only by non-array lists, such as ArrayList or List<T>, which map to
			// ObjectArray.
			if (typeof (System.Collections.IList).IsAssignableFrom(type))
			{
				return GpType.ObjectArray;
			}

			if (type == TypesTable.TypeOfRawCustomValue)
			{
				return GpType.Custom;
			}

			// Compares the generic definition, so any Dictionary<TKey, TValue>, such as
			// Dictionary<string, int>, maps to Dictionary.
			if (type.IsGenericType)
			{
				Type genericType = type.GetGenericTypeDefinition();
				if (TypesTable.TypeOfDictionary == genericType)
					return GpType.Dictionary;
			}

			return GpType.Unknown;
		}

		/// <summary>
		/// Some values differ from the sizes set by GetClrArrayType. For example, Array is 4 here
		/// but 3 there, and ByteArray is 4 here while that method leaves size unchanged for it.
		/// </summary>
		public static int GetGpTypeSize(GpType gpType)
		{
			switch (gpType)
			{
				case GpType.Array:
					return 4;
				case GpType.Boolean:
					return 1;
				case GpType.Byte:
					return 1;
				case GpType.ByteArray:
					return 4;
				case GpType.Double:
					return 8;
				case GpType.Float:
					return 4;
				case GpType.Hashtable:
					return 2;
				case GpType.Integer:
					return 4;
				case GpType.IntegerArray:
					return 4;
				case GpType.Long:
					return 8;
				case GpType.Short:
					return 2;
				case GpType.String:
					return 2;
				case GpType.StringArray:
					return 2;
				case GpType.Null:
					return 1;
				case GpType.EventData:
					return 3;
				case GpType.OperationResponse:
					return 3;
				case GpType.OperationRequest:
					return 3;
				default:
					return 1;
			}
		}
	}
}
