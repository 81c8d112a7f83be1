/*
 * Wraps one field or one property behind a single shape. Each constructor sets exactly one of
 * fieldInfo and propertyInfo, records the member's declared type as ValueType and looks up the
 * attribute of attributeType, inheritance included. GetValue and SetValue then use the field when
 * it is set and the property otherwise.
 */
using System;
using System.Reflection;

#nullable disable

namespace Photon.SocketServer.Rpc.Reflection
{
    /// <summary>
    /// A field or property marked with a data member attribute, with its value type and accessors.
    /// </summary>
    public class ObjectMemberInfo<TAttribute> where TAttribute : DataMemberAttribute
    {
        private readonly FieldInfo fieldInfo;

        private readonly PropertyInfo propertyInfo;

        public ObjectMemberInfo(FieldInfo fieldInfo, Type attributeType)
        {
            this.fieldInfo = fieldInfo;
            this.MemberInfo = fieldInfo;
            this.ValueType = fieldInfo.FieldType;
            // GetCustomAttribute returns null when the member has no such attribute, which leaves
            // MemberAttribute null; the cast throws if the found attribute is not a TAttribute.
            this.MemberAttribute = (TAttribute)fieldInfo.GetCustomAttribute(attributeType, true);
        }

        public ObjectMemberInfo(PropertyInfo propertyInfo, Type attributeType)
        {
            this.propertyInfo = propertyInfo;
            this.MemberInfo = propertyInfo;
            this.ValueType = propertyInfo.PropertyType;
            this.MemberAttribute = (TAttribute)propertyInfo.GetCustomAttribute(attributeType, true);
        }

        public TAttribute MemberAttribute { get; private set; }

        public MemberInfo MemberInfo { get; private set; }

        public Type ValueType { get; private set; }

        public object GetValue(object target)
        {
            return this.fieldInfo != null ? this.fieldInfo.GetValue(target) : this.propertyInfo.GetValue(target);
        }

        /// <summary>
        /// Reflection rejects, with an exception, a value not assignable to ValueType and a
        /// property without a setter.
        /// </summary>
        public void SetValue(object target, object value)
        {
            if (this.fieldInfo != null)
            {
                this.fieldInfo.SetValue(target, value);
            }
            else
            {
                this.propertyInfo.SetValue(target, value);
            }
        }
    }
}
