/*
 * Decodes the byte range as UTF-8 into one string, then parses it by recursive descent over a
 * JsonParseContext. The context holds that string, the current index and the last error message.
 * TryReadValue dispatches on the first non-whitespace character to the object, array, string,
 * literal or number reader, and the object and array readers call back into it with depth plus
 * one. Every failure goes through Fail, which records the message and index and returns false, so
 * a false travels up unchanged and TryParse reports that message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Photon.SocketServer.Rpc.Protocols.Json
{
    /// <summary>
    /// Parses one value from UTF-8 JSON text into the types described at <see cref="JsonProtocol"/>.
    /// Broken text is refused with an error message that names the position.
    /// </summary>
    internal static class JsonParser
    {
        public static bool TryParse(byte[] data, int offset, int length, out object result, out string errorMsg)
        {
            // Error positions count characters of this decoded string, not bytes of data.
            var context = new JsonParseContext { data = Encoding.UTF8.GetString(data, offset, length) };
            if (TryReadValue(ref context, out result, 0))
            {
                SkipWhitespace(ref context);
                // Only whitespace may follow the value. For "1 2", the value 1 is read and
                // whitespace is skipped to index 2, which is not 3, so parsing fails at position
                // 2.
                if (context.index == context.data.Length)
                {
                    errorMsg = string.Empty;
                    return true;
                }

                Fail(ref context, "Unexpected data after the value");
            }

            result = null;
            errorMsg = context.ErrorMsg;
            return false;
        }

        private static bool TryReadValue(ref JsonParseContext context, out object value, int depth)
        {
            value = null;
            SkipWhitespace(ref context);
            // Depth is 0 for the top value and rises by one inside each object or array, so a
            // value is refused once it lies inside more than MAX_DEPTH containers.
            if (depth > GlobalProtocolTraits.MAX_DEPTH)
            {
                return Fail(ref context, $"Data depth is more than {GlobalProtocolTraits.MAX_DEPTH}");
            }

            if (context.index == context.data.Length)
            {
                return Fail(ref context, "Unexpected end of data");
            }

            var c = context.data[context.index];
            switch (c)
            {
                case '{':
                    return TryReadObject(ref context, out value, depth);

                case '[':
                    return TryReadArray(ref context, out value, depth);

                case '"':
                    var result = TryReadString(ref context, out var text);
                    value = text;
                    return result;

                case 't':
                    return TryReadLiteral(ref context, "true", true, out value);

                case 'f':
                    return TryReadLiteral(ref context, "false", false, out value);

                case 'n':
                    return TryReadLiteral(ref context, "null", null, out value);

                default:
                    // A number must start with '-' or an ASCII digit, so forms like "+1" or ".5"
                    // are refused here.
                    return c == '-' || char.IsAsciiDigit(c) ? TryReadNumber(ref context, out value) : Fail(ref context, $"Unexpected character '{c}'");
            }
        }

        private static bool TryReadObject(ref JsonParseContext context, out object value, int depth)
        {
            var table = new Hashtable();
            // The table is handed out before its members are read, so on failure value holds a
            // partial table; TryParse discards it.
            value = table;
            context.index++;
            if (Expect(ref context, '}'))
            {
                return true;
            }

            do
            {
                SkipWhitespace(ref context);
                // Keys must be strings. A trailing comma such as {"a":1,} fails here with
                // "Expected a string".
                if (!TryReadString(ref context, out var key))
                {
                    return false;
                }

                if (!Expect(ref context, ':'))
                {
                    return Fail(ref context, "Expected ':'");
                }

                if (!TryReadValue(ref context, out var item, depth + 1))
                {
                    return false;
                }

                // A duplicate key overwrites the earlier value.
                table[key] = item;
            }
            while (Expect(ref context, ','));

            return Expect(ref context, '}') || Fail(ref context, "Expected ',' or '}'");
        }

        private static bool TryReadArray(ref JsonParseContext context, out object value, int depth)
        {
            var list = new List<object>();
            value = null;
            context.index++;
            if (!Expect(ref context, ']'))
            {
                do
                {
                    // A trailing comma such as [1,] reaches TryReadValue at ']' and fails as an
                    // unexpected character.
                    if (!TryReadValue(ref context, out var item, depth + 1))
                    {
                        return false;
                    }

                    list.Add(item);
                }
                while (Expect(ref context, ','));

                if (!Expect(ref context, ']'))
                {
                    return Fail(ref context, "Expected ',' or ']'");
                }
            }

            // The array stays null in value until it is complete, then becomes object[].
            value = list.ToArray();
            return true;
        }

        private static bool TryReadString(ref JsonParseContext context, out string value)
        {
            value = null;
            if (context.index == context.data.Length || context.data[context.index] != '"')
            {
                return Fail(ref context, "Expected a string");
            }

            var builder = new StringBuilder();
            context.index++;
            while (context.index < context.data.Length)
            {
                var c = context.data[context.index++];
                if (c == '"')
                {
                    value = builder.ToString();
                    return true;
                }

                // Raw characters below space, such as a literal newline, must be escaped.
                if (c < ' ')
                {
                    return Fail(ref context, "Control character in a string");
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }

                // A backslash at the very end reads '\0', which falls to the invalid-escape case.
                c = context.index < context.data.Length ? context.data[context.index++] : '\0';
                switch (c)
                {
                    case '"':
                    case '\\':
                    case '/':
                        builder.Append(c);
                        break;

                    case 'b':
                        builder.Append('\b');
                        break;

                    case 'f':
                        builder.Append('\f');
                        break;

                    case 'n':
                        builder.Append('\n');
                        break;

                    case 'r':
                        builder.Append('\r');
                        break;

                    case 't':
                        builder.Append('\t');
                        break;

                    case 'u' when context.index + 4 <= context.data.Length
                        && ushort.TryParse(context.data.AsSpan(context.index, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code):
                        builder.Append((char)code);
                        context.index += 4;
                        break;

                    default:
                        return Fail(ref context, "Invalid escape in a string");
                }
            }

            return Fail(ref context, "Unterminated string");
        }

        /// <summary>
        /// Reads -?digits(.digits)?([eE][+-]?digits)?: an int when it has neither fraction nor
        /// exponent and fits, else a long when it fits, else a double.
        /// </summary>
        private static bool TryReadNumber(ref JsonParseContext context, out object value)
        {
            value = null;
            var start = context.index;
            var integral = true;
            Accept(ref context, '-');
            // At least one digit must follow the optional minus, so "-" alone fails.
            if (!SkipDigits(ref context))
            {
                return Fail(ref context, "Invalid number");
            }

            if (Accept(ref context, '.'))
            {
                integral = false;
                if (!SkipDigits(ref context))
                {
                    return Fail(ref context, "Invalid number");
                }
            }

            if (Accept(ref context, 'e') || Accept(ref context, 'E'))
            {
                integral = false;
                if (!Accept(ref context, '+'))
                {
                    // The exponent sign is optional and may be '+' or '-', but not both.
                    Accept(ref context, '-');
                }

                if (!SkipDigits(ref context))
                {
                    return Fail(ref context, "Invalid number");
                }
            }

            var text = context.data.AsSpan(start, context.index - start);
            // Examples: "42" gives int 42, "3000000000" gives long, and "1.0" or "2e3" gives
            // double. "99999999999999999999" is integral but overflows long, so it falls through
            // to double.
            if (integral && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
            {
                value = number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
            }
            else
            {
                // The text already matches the number grammar checked above, which double.Parse
                // accepts with NumberStyles.Float.
                value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            return true;
        }

        private static bool TryReadLiteral(ref JsonParseContext context, string literal, object literalValue, out object value)
        {
            value = literalValue;
            // The match is ordinal and only checks the prefix. "trueish" yields true here, and the
            // trailing "ish" then fails in the caller.
            if (!context.data.AsSpan(context.index).StartsWith(literal))
            {
                return Fail(ref context, "Invalid literal");
            }

            context.index += literal.Length;
            return true;
        }

        private static bool SkipDigits(ref JsonParseContext context)
        {
            var start = context.index;
            while (context.index < context.data.Length && char.IsAsciiDigit(context.data[context.index]))
            {
                context.index++;
            }

            // True only when at least one digit was consumed.
            return context.index > start;
        }

        private static void SkipWhitespace(ref JsonParseContext context)
        {
            // Only the four JSON whitespace characters are skipped.
            while (context.index < context.data.Length && context.data[context.index] is ' ' or '\t' or '\n' or '\r')
            {
                context.index++;
            }
        }

        /// <summary>
        /// Skips whitespace, then consumes c when it comes next.
        /// </summary>
        private static bool Expect(ref JsonParseContext context, char c)
        {
            SkipWhitespace(ref context);
            return Accept(ref context, c);
        }

        private static bool Accept(ref JsonParseContext context, char c)
        {
            // Does not skip whitespace, so inside numbers no spaces are allowed between parts.
            if (context.index < context.data.Length && context.data[context.index] == c)
            {
                context.index++;
                return true;
            }

            return false;
        }

        private static bool Fail(ref JsonParseContext context, string error)
        {
            // The position is the index where reading stopped.
            context.ErrorMsg = $"{error} at position {context.index}";
            return false;
        }
    }
}
