using System;
using System.Collections.Generic;

namespace Photon.SocketServer.Rpc.Protocols
{
    /// <summary>
    /// Converts a value of a type that no protocol knows into one that it knows.
    /// </summary>
    public interface ITypeMapper
    {
        /// <summary>
        /// Returns true when value was replaced by a serializable one (or null).
        /// </summary>
        bool OnUnknownType(Type type, ref object value);
    }

    /// <summary>
    /// The custom types that the protocols serialize, by wire code and by CLR type. Instance is
    /// the global cache; a serialize setup may bring a private one that is asked first.
    /// </summary>
    public class CustomTypeCache
    {
        private readonly object syncRoot = new object();

        private readonly Dictionary<byte, CustomTypeInfo> typesByCode = new Dictionary<byte, CustomTypeInfo>();

        private readonly Dictionary<Type, CustomTypeInfo> typesByType = new Dictionary<Type, CustomTypeInfo>();

        public static CustomTypeCache Instance { get; } = new CustomTypeCache();

        public ITypeMapper TypeMapper { get; set; }

        /// <summary>
        /// Registers a custom type. Returns false when the code or the type is already registered.
        /// </summary>
        public bool TryRegisterType(Type type, byte typeCode, Func<object, byte[]> serializeFunction, Func<byte[], object> deserializeFunction)
        {
            lock (this.syncRoot)
            {
                if (this.typesByCode.ContainsKey(typeCode) || this.typesByType.ContainsKey(type))
                {
                    return false;
                }

                var info = new CustomTypeInfo(type, typeCode, serializeFunction, deserializeFunction);
                this.typesByCode.Add(typeCode, info);
                this.typesByType.Add(type, info);
                return true;
            }
        }

        public bool TryGetCustomTypeInfo(byte typeCode, CustomTypeCache privateCache, out CustomTypeInfo customTypeInfo)
        {
            if (privateCache != null && privateCache != this && privateCache.TryGetCustomTypeInfo(typeCode, null, out customTypeInfo))
            {
                return true;
            }

            lock (this.syncRoot)
            {
                return this.typesByCode.TryGetValue(typeCode, out customTypeInfo);
            }
        }

        public bool TryGetCustomTypeInfo(Type type, CustomTypeCache privateCache, out CustomTypeInfo customTypeInfo)
        {
            if (privateCache != null && privateCache != this && privateCache.TryGetCustomTypeInfo(type, null, out customTypeInfo))
            {
                return true;
            }

            lock (this.syncRoot)
            {
                return this.typesByType.TryGetValue(type, out customTypeInfo);
            }
        }
    }
}
