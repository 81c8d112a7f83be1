using Photon.SocketServer.Rpc.Reflection;

#nullable disable

namespace Photon.SocketServer.Rpc
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Base of the data contracts: maps a parameter dictionary onto the members marked with
    /// <see cref="DataMemberAttribute"/>.
    /// </summary>
    public class DataContract
    {
        protected bool isValid;

        protected string errorMessage;

        public DataContract()
        {
        }

        /// <summary>
        /// Sets the members from the dictionary. A missing required member or a value that does
        /// not fit its member makes the contract invalid, with the reason in <see cref="GetErrorMessage"/>.
        /// </summary>
        public DataContract(IRpcProtocol protocol, IDictionary<byte, object> dataMembers)
        {
            this.isValid = ObjectDataMemberMapper.TrySetValues<DataMemberAttribute>(this, dataMembers ?? new Dictionary<byte, object>(), TryConvert, out var missing, out var invalid);
            if (!this.isValid)
            {
                var reasons = new List<string>();
                if (missing != null)
                {
                    reasons.Add("Missing value(s): " + string.Join(", ", missing.Select(m => $"{m.MemberAttribute.Code} ({m.MemberInfo.Name})")));
                }

                if (invalid != null)
                {
                    reasons.Add("Invalid type(s): " + string.Join(", ", invalid.Select(m => $"{m.MemberAttribute.Code} ({m.MemberInfo.Name}), expected {m.ValueType.Name}, got {dataMembers[m.MemberAttribute.Code].GetType().Name}")));
                }

                this.errorMessage = string.Join("; ", reasons);
            }
        }

        /// <summary>
        /// Gets whether the members were set from the dictionary without errors.
        /// </summary>
        public bool IsValid
        {
            get { return this.isValid; }
        }

        public string GetErrorMessage()
        {
            return this.errorMessage;
        }

        /// <summary>
        /// Numbers of another width (as text protocols deliver them) are converted to the member's
        /// numeric or enum type.
        /// </summary>
        private static bool TryConvert(ObjectMemberInfo<DataMemberAttribute> member, ref object value)
        {
            var targetType = member.ValueType.IsEnum ? Enum.GetUnderlyingType(member.ValueType) : member.ValueType;
            if (!(value is IConvertible) || !targetType.IsPrimitive)
            {
                return false;
            }

            try
            {
                value = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                if (member.ValueType.IsEnum)
                {
                    value = Enum.ToObject(member.ValueType, value);
                }

                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is OverflowException || e is FormatException)
            {
                return false;
            }
        }
    }
}
