// The library's JSON helpers that SkydriveClient reads the REST answers with.
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace SkyDriveClient.HelperClasses
{
    /// <summary>
    /// Reads JSON text: objects as IDictionary&lt;string, object&gt;, arrays as List&lt;object&gt;,
    /// integers as long, other numbers as double, strings, bools and null.
    /// </summary>
    public class JsonReader
    {
        /// <summary>
        /// JsonReader only advances this reader and never disposes it. ReadValue consumes one value
        /// and leaves any text after it unread.
        /// </summary>
        private TextReader reader;

        public JsonReader(TextReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// Reads the next value. Throws FormatException on text that is not JSON.
        /// </summary>
        public object ReadValue()
        {
            // The first non-space character is peeked, not consumed; each Read method consumes its
            // own opening character. A literal must match whole, so "tru" throws from Expect.
            SkipSpace();
            int c = reader.Peek();
            switch (c)
            {
                case '{': return ReadObject();
                case '[': return ReadArray();
                case '"': return ReadString();
                case 't': Expect("true"); return true;
                case 'f': Expect("false"); return false;
                case 'n': Expect("null"); return null;
            }
            // Only '-' or a digit can start a number; a leading '+' or '.' falls through to the
            // exception.
            if (c == '-' || (c >= '0' && c <= '9'))
            {
                return ReadNumber();
            }
            // Peek returns -1 at the end of input, which gives the end-of-JSON message.
            throw new FormatException(c < 0 ? "Unexpected end of JSON." : "Unexpected character '" + (char)c + "' in JSON.");
        }

        private IDictionary<string, object> ReadObject()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // Consumes the '{' seen by ReadValue. An empty object such as "{ }" returns here at
            // once.
            reader.Read();
            SkipSpace();
            if (reader.Peek() == '}')
            {
                reader.Read();
                return result;
            }
            // Each pass reads a name, a colon, a value, then ',' or '}'. A trailing comma, as in
            // {"a":1,}, meets '}' where a name is needed and throws.
            while (true)
            {
                SkipSpace();
                if (reader.Peek() != '"')
                {
                    throw new FormatException("Expected a name in JSON object.");
                }
                string key = ReadString();
                SkipSpace();
                Expect(":");
                // A repeated key keeps its last value, because the indexer overwrites. Nested
                // values recurse, so depth is bounded only by the stack.
                result[key] = ReadValue();
                SkipSpace();
                int c = reader.Read();
                if (c == '}')
                {
                    return result;
                }
                if (c != ',')
                {
                    throw new FormatException("Expected ',' or '}' in JSON object.");
                }
            }
        }

        private List<object> ReadArray()
        {
            List<object> result = new List<object>();
            reader.Read();
            SkipSpace();
            if (reader.Peek() == ']')
            {
                reader.Read();
                return result;
            }
            while (true)
            {
                // A trailing comma, as in "[1,]", makes ReadValue see ']' and throw.
                result.Add(ReadValue());
                SkipSpace();
                int c = reader.Read();
                if (c == ']')
                {
                    return result;
                }
                if (c != ',')
                {
                    throw new FormatException("Expected ',' or ']' in JSON array.");
                }
            }
        }

        private string ReadString()
        {
            StringBuilder sb = new StringBuilder();
            // Skips the opening quote, which the caller has already checked.
            reader.Read();
            while (true)
            {
                int c = reader.Read();
                if (c < 0)
                {
                    throw new FormatException("Unterminated JSON string.");
                }
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    // Any character other than a quote or a backslash is kept as it is, raw
                    // control characters included.
                    sb.Append((char)c);
                    continue;
                }
                // A backslash at the end of input reads -1, which reaches the default case and
                // throws.
                c = reader.Read();
                switch (c)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        char[] hex = new char[4];
                        if (reader.ReadBlock(hex, 0, 4) != 4)
                        {
                            throw new FormatException("Bad \\u escape in JSON string.");
                        }
                        sb.Append((char)int.Parse(new string(hex), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        break;
                    case '"':
                    case '\\':
                    case '/':
                        sb.Append((char)c);
                        break;
                    default:
                        throw new FormatException("Bad escape in JSON string.");
                }
            }
        }

        private object ReadNumber()
        {
            StringBuilder sb = new StringBuilder();
            while ("+-0123456789.eE".IndexOf((char)reader.Peek()) >= 0)
            {
                sb.Append((char)reader.Read());
            }
            string text = sb.ToString();
            long l;
            // "42" gives long 42 and "-7" gives -7. "1.5" and "1e3" give doubles.
            // "99999999999999999999" overflows long, so TryParse fails and the value becomes a
            // double.
            if (text.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0 && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
            {
                return l;
            }
            // Text that no number can be read from, such as a bare "-", throws FormatException
            // here.
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private void Expect(string text)
        {
            foreach (char ch in text)
            {
                // Characters are consumed one by one, so those read before a mismatch are gone
                // when it throws.
                if (reader.Read() != ch)
                {
                    throw new FormatException("Expected '" + text + "' in JSON.");
                }
            }
        }

        private void SkipSpace()
        {
            // char.IsWhiteSpace accepts more characters than JSON's four whitespace characters, so
            // any Unicode space is skipped too.
            while (reader.Peek() >= 0 && char.IsWhiteSpace((char)reader.Peek()))
            {
                reader.Read();
            }
        }
    }

    /// <summary>
    /// Typed reads from a JSON object: a missing key or a null gives the type's default.
    /// </summary>
    public static class DictReader
    {
        public static string GetString(IDictionary<string, object> dict, string key)
        {
            object value = Get(dict, key);
            // Other types are converted with the invariant culture: long 5 gives "5", true gives
            // "True" and 1.5 gives "1.5".
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static long GetLong(IDictionary<string, object> dict, string key)
        {
            object value = Get(dict, key);
            // A double is rounded to the nearest even integer, so 2.5 gives 2. A numeric string
            // such as "12" is parsed, and a non-numeric string throws FormatException.
            return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static int GetInt(IDictionary<string, object> dict, string key)
        {
            object value = Get(dict, key);
            // A long outside int's range throws OverflowException.
            return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static bool GetBool(IDictionary<string, object> dict, string key)
        {
            object value = Get(dict, key);
            // A number is true when it is not zero. The strings "true" and "false" parse, in any
            // case, and any other string throws.
            return value == null ? false : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads an ISO 8601 time such as "2012-03-01T10:00:00+0000" as local time;
        /// DateTime.MinValue when missing or unreadable.
        /// </summary>
        public static DateTime GetDate(IDictionary<string, object> dict, string key)
        {
            DateTimeOffset date;
            // "2012-03-01T10:00:00+0000" is read with its offset and then converted to local time.
            // Text with no offset is taken as local time.
            string text = GetString(dict, key);
            if (text != null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date.LocalDateTime;
            }
            // Missing, null and unreadable values all give MinValue, so a caller cannot tell them
            // apart.
            return DateTime.MinValue;
        }

        private static object Get(IDictionary<string, object> dict, string key)
        {
            object value;
            // A key that holds JSON null and a missing key both give null here, so the typed
            // readers treat them alike. dict must not be null.
            return dict.TryGetValue(key, out value) ? value : null;
        }
    }
}
