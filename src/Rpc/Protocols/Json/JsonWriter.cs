/*
 * Turns a value tree of nulls, booleans, strings, byte arrays, integers, finite floating-point
 * numbers, dictionaries and arrays into compact JSON text with no whitespace, and writes that text
 * as UTF-8 bytes. The public Write builds the whole text in a StringBuilder through the recursive
 * private Write. That method dispatches on the runtime type and calls WriteString for strings,
 * base64 byte arrays and dictionary keys. Any other type ends the walk with NotSupportedException.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Photon.SocketServer.Rpc.Protocols.Json
{
    /// <summary>
    /// Writes one value as UTF-8 JSON text in the forms described at <see cref="JsonProtocol"/>.
    /// </summary>
    internal static class JsonWriter
    {
        public static void Write(Stream stream, object value)
        {
            // The text is finished before any byte reaches the stream, so a value that throws part
            // way leaves the stream untouched.
            var builder = new StringBuilder();
            Write(builder, value, 0);
            var bytes = Encoding.UTF8.GetBytes(builder.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void Write(StringBuilder builder, object value, int depth)
        {
            // Depth starts at 0 for the top value and grows by one for each dictionary value or
            // array item, so CheckDepth sees how deeply the current value is nested.
            GlobalProtocolTraits.CheckDepth(depth);
            switch (value)
            {
                case null:
                    builder.Append("null");
                    return;

                case bool boolean:
                    builder.Append(boolean ? "true" : "false");
                    return;

                case string text:
                    WriteString(builder, text);
                    return;

                // Must stay ahead of the Array case, or byte arrays would be written as JSON
                // arrays of numbers instead of one base64 string.
                case byte[] bytes:
                    WriteString(builder, Convert.ToBase64String(bytes));
                    return;

                // Only these four integer types and finite float and double match; NaN, infinities
                // and other numeric types such as decimal or ulong fall to the default case and
                // throw. Invariant culture keeps '.' as the decimal separator.
                case byte or short or int or long:
                case float single when float.IsFinite(single):
                case double number when double.IsFinite(number):
                    builder.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                    return;

                case IDictionary dictionary:
                    builder.Append('{');
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        // A comma goes before every entry but the first: right after the opening
                        // brace the last character is still '{', and every written value ends in
                        // some other character. Keys go through Convert.ToString, so the byte key
                        // 1 with value new[] {2, 3} becomes {"1":[2,3]}.
                        if (builder[builder.Length - 1] != '{')
                        {
                            builder.Append(',');
                        }

                        WriteString(builder, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        builder.Append(':');
                        Write(builder, entry.Value, depth + 1);
                    }

                    builder.Append('}');
                    return;

                case Array array:
                    builder.Append('[');
                    foreach (var item in array)
                    {
                        if (builder[builder.Length - 1] != '[')
                        {
                            builder.Append(',');
                        }

                        Write(builder, item, depth + 1);
                    }

                    builder.Append(']');
                    return;

                default:
                    throw new NotSupportedException($"The Json protocol cannot write the value '{value}' of type {value.GetType()}");
            }
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;

                    case '\\':
                        builder.Append("\\\\");
                        break;

                    case '\n':
                        builder.Append("\\n");
                        break;

                    case '\r':
                        builder.Append("\\r");
                        break;

                    case '\t':
                        builder.Append("\\t");
                        break;

                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            builder.Append('"');
        }
    }
}
