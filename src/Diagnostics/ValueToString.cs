/*
 * Builds short, size-capped log text for values and protocol messages. ToString(object) sends
 * null, dictionaries, value types and strings, and other collections to their own formatting.
 * Dictionary values are formatted recursively through it. The message helpers put codes and
 * parameter collections on one line, and PlatfromId and SdkId map byte ids to fixed names, with an
 * Unknown fallback.
 */
using System.Text;
using Photon.SocketServer.Rpc.Protocols;

namespace Photon.SocketServer.Diagnostics
{
    using System.Collections;
    using Photon.SocketServer.Annotations;

    public static class ValueToString
    {
        public static string ToString(object value)
        {
            if (value == null)
            {
                return "null";
            }

            // Dictionaries are tested first, since an IDictionary is also an ICollection and would
            // otherwise get the Coll format.
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                return ToString(dictionary);
            }
            else if (value.GetType().IsValueType || value is string)
            {
                // Value types and strings use their own ToString, so a string is printed whole.
                return value.ToString();
            }

            var enumerable = value as ICollection;
            if (enumerable != null)
            {
                return ToString(enumerable);
            }

            // Anything else, including an IEnumerable that is not an ICollection, falls back to
            // its own ToString.
            return value.ToString();
        }

        public static string ToString(ICollection enumerable)
        {
            var builder = new StringBuilder();
            // Example: a list holding 1 and 2 gives "{Coll(2) - 1,2,}", with a trailing comma
            // after the last element.
            builder.Append($"{{Coll({enumerable.Count}) - ");
            foreach (var element in enumerable)
            {
                // Elements go through StringBuilder.Append(object), which uses their own ToString
                // rather than ToString(object). A nested collection therefore shows its type name.
                builder.Append(element).Append(',');
                // The cap is checked after appending, so the result can pass 1000 characters by
                // one element plus "...}". The Count in the header still shows the full size.
                if (builder.Length > 1000)
                {
                    builder.Append("...}");
                    return builder.ToString();
                }
            }

            builder.Append("}");

            return builder.ToString();
        }

        public static string ToString(IDictionary dictionary)
        {
            var builder = new StringBuilder();
            builder.Append($"{{Dict({dictionary.Count}) ");
            foreach (DictionaryEntry kvp in dictionary)
            {
                // Keys use their own ToString while values recurse. Example: key "a" with value 1
                // gives "{Dict(1) {a=1}}".
                builder.Append("{").AppendFormat("{0}={1}", kvp.Key, ToString(kvp.Value)).Append("}");
                // Each nested dictionary applies its own 1000-character cap, so the text for
                // nested data can grow past 1000 in total.
                if (builder.Length > 1000)
                {
                    builder.Append("...}");
                    return builder.ToString();
                }
            }

            builder.Append("}");

            return builder.ToString();
        }

        public static string EventDataToString(IEventData eventData)
        {
            // A null Parameters collection prints as "null" through ToString(object).
            return string.Format("EventData: code={0}, parameters={1}", eventData.Code, ToString(eventData.Parameters));
        }

        public static string OperationToString(OperationRequest operation)
        {
            return string.Format("Operation: code={0}, parameters={1}", operation.OperationCode, ToString(operation.Parameters));
        }

        public static string ResponseToString(OperationResponse response)
        {
            // string.Format renders a null DebugMessage as an empty string, giving msg=''.
            return string.Format("OperationResponse: opCode={0}, retCode={1}, msg='{2}', parameters={3}", response.OperationCode, response.ReturnCode, response.DebugMessage, ToString(response.Parameters));
        }

        public static string DisconnectMessageToString(DisconnectMessage response)
        {
            return $"DisconnectMessage: code={response.Code}, msg='{response.Message}', parameters={ToString(response.Parameters)}";
        }

        /// <summary>
        /// Fixed table of byte ids to names. Ids outside 1..14, including 0, fall through to the
        /// Unknown text.
        /// </summary>
        [PublicAPI]
        public static string PlatfromId(byte id, System.Version clientVersion)
        {
            switch (id)
            {
                case 1:
                    return "Windows Desktop";
                case 2:
                    return "Windows Store";
                case 3:
                    return "iOS";
                case 4:
                    return "OS X";
                case 5:
                    return "tvOS";
                case 6:
                    return "Android";
                case 7:
                    return "Marmalade";
                case 8:
                    return "Linux";
                case 9:
                    return "PS3";
                case 10:
                    return "PS4";
                case 11:
                    return "PSVita";
                case 12:
                    return "XBox 1";
                case 13:
                    return "Emscripten";
                case 14:
                    return "Switch";
            }

            // Unmapped ids keep their number, e.g. id 42 gives "Unknown: 42".
            return $"Unknown: {id}";
        }

        /// <summary>
        /// Unlike PlatfromId, id 0 has its own "Unknown" entry. Ids above 31 give "Unknown: "
        /// followed by the number.
        /// </summary>
        [PublicAPI]
        public static string SdkId(byte id, System.Version clientVersion)
        {
            switch (id)
            {
                case 0:
                    return "Unknown";
                case 1:
                    return "iOS";
                case 2:
                    return "iOS ObjC";
                case 3:
                    return "OSx";
                case 4:
                    return "OSx ObjC";
                case 5:
                    return "tvOS";
                case 6:
                    return "tvOS ObjC";
                case 7:
                    return "Android NDK";
                case 8:
                    return "Windows";
                case 9:
                    return "Windows Store";
                case 10:
                    return "Linux";
                case 11:
                    return "Marmalade";
                case 12:
                    return "PS3";
                case 13:
                    return "PS4";
                case 14:
                    return "PSVita";
                case 15:
                    return "DotNet C#";
                case 16:
                    return "PUN";
                case 17:
                    return "Unity";
                case 18:
                    return "Windows 8.1 Phone";
                case 19:
                    return "Windows 8.1 Store";
                case 20:
                    return "Windows 10 Phone";
                case 21:
                    return "Windows 10 Universal";
                case 22:
                    return "Lua";
                case 23:
                    return "Javascript";
                case 24:
                    return "Emscripten";
                case 25:
                    return "XBox One";
                case 26:
                    return "Server Offline UnitTest Client";
                case 27:
                    return "S2S communication";
                case 28:
                    return "TrueSync";
                case 29:
                    return "Thunder";
                case 30:
                    return "Bolt";
                case 31:
                    return "Switch";
            }

            return $"Unknown: {id}";
        }
    }
}
