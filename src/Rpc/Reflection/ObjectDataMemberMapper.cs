/*
 * Copies values between an object's attributed fields and properties and dictionaries keyed by
 * each attribute's Code or Name. Member lists come from ObjectMemberInfoCache, so each type is
 * reflected once per attribute type. The GetValues methods read members outward and enforce
 * IsOptional by throwing. The TrySetValues methods write members inward, running the caller's
 * converter when an incoming value does not fit. They report failures through two lists that stay
 * null when nothing failed.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace Photon.SocketServer.Rpc.Reflection
{
    /// <summary>
    /// A dedicated mapper for byte-to-value mappings based on the provide attribute.
    /// The AttributeUsage should be set to Property|Field|NonInheritable. 
    /// Inheritance must be handled by the caller if needed.
    /// </summary>
    public sealed class ObjectDataMemberMapper
    {
        /// <summary>
        /// Retrieves the values for all attributed members at all their codes.
        /// </summary>
        public static Dictionary<byte, object> GetValues<TAttribute>(object source) where TAttribute : DataMemberAttribute
        {
            Type sourceType = source.GetType();
            List<ObjectMemberInfo<TAttribute>> members = ObjectMemberInfoCache<TAttribute>.GetMembers(sourceType);

            Dictionary<byte, object> values = new Dictionary<byte, object>(members.Count);

            foreach (ObjectMemberInfo<TAttribute> member in members)
            {
                // Null and non-null values are split here: an optional member that is null is left
                // out of the result, while a required one aborts the whole call.
                object value = member.GetValue(source);
                if (value == null)
                {
                    if (!member.MemberAttribute.IsOptional)
                    {
                        // The message carries the code, then the type and member name, such as
                        // "Null value: 4 (Player.Score)".
                        throw new ArgumentException(string.Format("Null value: {0} ({2}.{1})", member.MemberAttribute.Code, member.MemberInfo.Name, sourceType.Name));
                    }
                }
                else
                {
                    // Two members with the same Code make Dictionary.Add throw ArgumentException
                    // on the second one.
                    values.Add(member.MemberAttribute.Code, value);
                }
            }

            return values;
        }

        /// <summary>
        /// Retrieves the values for all attributed members mapped to their names.
        /// </summary>
        public static Dictionary<string, object> GetValuesByName<TAttribute>(object source) where TAttribute : DataMemberAttribute
        {
            Type sourceType = source.GetType();
            List<ObjectMemberInfo<TAttribute>> members = ObjectMemberInfoCache<TAttribute>.GetMembers(sourceType);

            Dictionary<string, object> values = new Dictionary<string, object>(members.Count);

            foreach (ObjectMemberInfo<TAttribute> member in members)
            {
                object value = member.GetValue(source);
                if (value == null)
                {
                    if (!member.MemberAttribute.IsOptional)
                    {
                        throw new ArgumentException(string.Format("Null value: {0} ({2}.{1})", member.MemberAttribute.Code, member.MemberInfo.Name, sourceType.Name));
                    }
                }
                else
                {
                    // Same rules as GetValues, but keyed by Name; a member whose Name is null
                    // makes Add throw.
                    values.Add(member.MemberAttribute.Name, value);
                }
            }

            return values;
        }

        /// <summary>
        /// Fills attributed members from a given dictionary, 
        /// using the given convert method to match incoming data types to target data types.
        /// If the first try for conversion fails, the final result shouldn't be null (e.g by using default values)
        /// </summary>
        public static bool TrySetValues<TAttribute>(object target, IDictionary<byte, object> values, TryConvertDelegate<TAttribute> convertMethod, out List<ObjectMemberInfo<TAttribute>> missingParams, out List<ObjectMemberInfo<TAttribute>> invalidParams) where TAttribute : DataMemberAttribute
        {
            // These lists are created only when a first entry needs them, so null means no member
            // failed.
            missingParams = null;
            invalidParams = null;

            List<ObjectMemberInfo<TAttribute>> members = ObjectMemberInfoCache<TAttribute>.GetMembers(target.GetType());

            foreach (ObjectMemberInfo<TAttribute> member in members)
            {
                object value;

                // An absent key and a key mapped to null are both treated as missing here. An
                // optional member is skipped and keeps its current value.
                if (!values.TryGetValue(member.MemberAttribute.Code, out value) || value == null)
                {
                    if (!member.MemberAttribute.IsOptional)
                    {
                        if (missingParams == null)
                            missingParams = new List<ObjectMemberInfo<TAttribute>>();

                        missingParams.Add(member);
                    }
                    continue;
                }

                // A value that already fits is assigned directly and the converter is never
                // called, so a boxed int goes straight into an int member.
                if (member.ValueType.IsInstanceOfType(value))
                {
                    member.SetValue(target, value);
                    continue;
                }

                // A conversion counts only if the converter returns true and the replaced value
                // fits the member type. For example, a byte 5 sent for an int member must come
                // back as int 5.
                if (convertMethod(member, ref value) && member.ValueType.IsInstanceOfType(value))
                {
                    member.SetValue(target, value);
                }
                else
                {
                    if (invalidParams == null)
                        invalidParams = new List<ObjectMemberInfo<TAttribute>>();

                    invalidParams.Add(member);
                }
            }

            // Members are set one by one as they pass, so a false result can still leave earlier
            // members assigned on the target.
            return (missingParams == null && invalidParams == null);
        }

        public static bool TrySetValues<TAttribute>(object target, IDictionary<string, object> values, TryConvertDelegate<TAttribute> convertMethod, out List<ObjectMemberInfo<TAttribute>> missingParams, out List<ObjectMemberInfo<TAttribute>> invalidParams) where TAttribute : DataMemberAttribute
        {
            missingParams = null;
            invalidParams = null;

            List<ObjectMemberInfo<TAttribute>> members = ObjectMemberInfoCache<TAttribute>.GetMembers(target.GetType());

            foreach (ObjectMemberInfo<TAttribute> member in members)
            {
                object value;
                // Unlike the byte-keyed overload, a key that is present but mapped to null is not
                // counted as missing here. That value goes to the converter, and since null never
                // passes IsInstanceOfType it ends up invalid unless the converter replaces it.
                if (!values.TryGetValue(member.MemberAttribute.Name, out value))
                {
                    if (!member.MemberAttribute.IsOptional)
                    {
                        if (missingParams == null)
                            missingParams = new List<ObjectMemberInfo<TAttribute>>();

                        missingParams.Add(member);
                    }
                    continue;
                }

                // There is no direct-assignment shortcut in this overload: the converter runs for
                // every value found, including values that already match the member type.
                if (convertMethod(member, ref value) && member.ValueType.IsInstanceOfType(value))
                {
                    member.SetValue(target, value);
                }
                else
                {
                    if (invalidParams == null)
                        invalidParams = new List<ObjectMemberInfo<TAttribute>>();

                    invalidParams.Add(member);
                }
            }

            return (missingParams == null && invalidParams == null);
        }

        /// <summary>
        /// The converter may replace value through the ref parameter and returns whether it
        /// produced a usable value for targetMember.
        /// </summary>
        public delegate bool TryConvertDelegate<TAttribute>(ObjectMemberInfo<TAttribute> targetMember, ref object value) where TAttribute : DataMemberAttribute;
    }
}
