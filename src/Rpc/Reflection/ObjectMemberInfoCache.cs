/*
 * Builds and caches, per target type, the list of fields and properties marked with TAttribute.
 * Since the class is generic, each attribute type has its own static dictionary, so different
 * attribute types never share entries.
 */
using ExitGames.Threading;
using System;
using System.Collections.Generic;
using System.Reflection;

#nullable disable

namespace Photon.SocketServer.Rpc.Reflection
{
    internal static class ObjectMemberInfoCache<TAttribute> where TAttribute : DataMemberAttribute
    {
        private static readonly SynchronizedDictionary<Type, List<ObjectMemberInfo<TAttribute>>> dictionary = new SynchronizedDictionary<Type, List<ObjectMemberInfo<TAttribute>>>();

        public static List<ObjectMemberInfo<TAttribute>> GetMembers(Type targetType)
        {
            List<ObjectMemberInfo<TAttribute>> result;
            // A cache hit returns the stored list itself, so callers share it and must not modify
            // it.
            if (dictionary.TryGetValue(targetType, out result))
                return result;

            result = GetMemberInfos(targetType);
            // The newly built list is returned whether or not this call's entry ended up stored,
            // so concurrent misses all get correct member lists.
            dictionary.TryAdd(targetType, result);
            return result;
        }

        private static List<ObjectMemberInfo<TAttribute>> GetMemberInfos(Type targetType)
        {
            // Public and non-public, instance and static members are scanned; the resulting list
            // holds fields first, then properties.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

            var result = new List<ObjectMemberInfo<TAttribute>>();

            var fields = targetType.GetFields(flags);
            foreach (var field in fields)
            {
                if (!field.IsDefined(typeof(TAttribute), true)) continue;

                var memberInfo = new ObjectMemberInfo<TAttribute>(field, typeof(TAttribute));
                result.Add(memberInfo);
            }

            var properties = targetType.GetProperties(flags);
            foreach (var property in properties)
            {
                if (!property.IsDefined(typeof(TAttribute), true)) continue;

                var memberInfo = new ObjectMemberInfo<TAttribute>(property, typeof(TAttribute));
                result.Add(memberInfo);
            }

            return result;
        }
    }
}
