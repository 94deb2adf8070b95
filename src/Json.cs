/*
 * Wraps the SimpleJson library for reading loosely typed JSON and provides a small streaming
 * writer for producing it. The readers never throw: unparsable text, missing keys, nulls and wrong
 * value types all become a caller-supplied fallback, an empty list or false. Numbers may arrive as
 * long, int, double or string, and each getter converts only the forms it can represent exactly.
 * JsonBuilder appends tokens straight into one StringBuilder and keeps a stack with one flag per
 * open object or array, which decides where commas go.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ItemFavoriteFramework
{
    internal static class Json
    {
        internal static bool TryParse(string json, out object value)
        {
            // Cleared first so every early return leaves the out value null.
            value = null;
            if (string.IsNullOrEmpty(json)) return false;
            // Exceptions from the parser count as a failed parse, like a false result.
            try { return SimpleJson.SimpleJson.TryDeserializeObject(json, out value); }
            catch (Exception) { return false; }
        }

        internal static IDictionary<string, object> ParseObject(string json)
        {
            // Returns null both when the text does not parse and when its root is an array or
            // scalar rather than an object.
            return TryParse(json, out var value) ? value as IDictionary<string, object> : null;
        }

        internal static List<long> ParseIdList(string json)
        {
            var result = new List<long>();
            // A root that is not an array gives an empty list, not null.
            if (!TryParse(json, out var value) || !(value is IList<object> list)) return result;
            // Keeps the first occurrence of each non-zero id, in order. Example: ["5", 5, 0, 7.0,
            // 7.5] gives [5, 7], because the second 5 is a duplicate, 0 is skipped and 7.5 is
            // fractional. Contains is a linear scan, so the cost grows with the square of the list
            // length.
            foreach (var entry in list)
                if (TryReadLong(entry, out var id) && id != 0 && !result.Contains(id)) result.Add(id);
            return result;
        }

        internal static bool TryReadLong(object value, out long result)
        {
            result = 0;
            switch (value)
            {
                case long l: result = l; return true;
                case int i: result = i; return true;
                // Only whole-valued doubles are accepted, so 3.0 gives 3 while 3.5 returns false.
                case double d when d >= long.MinValue && d <= long.MaxValue && Math.Floor(d) == d:
                    result = (long)d;
                    return true;
                // Surrounding spaces are trimmed and parsing uses the invariant culture, so " 42 "
                // gives 42. JsonBuilder.Id writes ids as strings, and this case reads them back
                // without a detour through double.
                case string s: return long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
                default: return false;
            }
        }

        internal static string GetString(IDictionary<string, object> obj, string key, string fallback = "")
        {
            if (obj == null || !obj.TryGetValue(key, out var value) || value == null) return fallback;
            switch (value)
            {
                case string s: return s;
                // Formats with the invariant culture, so 1.5 reads as "1.5" whatever the machine's
                // locale.
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                // Lowercase to match the JSON literals; the default conversion would give "True".
                case bool b: return b ? "true" : "false";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static float GetFloat(IDictionary<string, object> obj, string key, float fallback)
        {
            if (obj == null || !obj.TryGetValue(key, out var value) || value == null) return fallback;
            float number;
            switch (value)
            {
                case long l: number = l; break;
                // A double beyond float range becomes infinity here and is then replaced by the
                // fallback.
                case double d: number = (float)d; break;
                case string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                    number = parsed;
                    break;
                default:
                    return fallback;
            }
            // NaN or infinity never reaches the caller. For example, 1e39 returns the fallback.
            return float.IsNaN(number) || float.IsInfinity(number) ? fallback : number;
        }

        internal static List<string> GetStrings(IDictionary<string, object> obj, string key)
        {
            var result = new List<string>();
            if (obj == null || !obj.TryGetValue(key, out var value) || value == null) return result;
            // An array gives one string per non-null element. A lone scalar gives a one-item list,
            // or an empty list if it converts to an empty string.
            if (value is IList<object> list)
            {
                foreach (var entry in list) if (entry != null) result.Add(Convert.ToString(entry, CultureInfo.InvariantCulture));
            }
            else
            {
                var single = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(single)) result.Add(single);
            }
            return result;
        }

        internal static string Quote(string value)
        {
            // Null becomes the bare null literal, without quotes.
            if (value == null) return "null";
            var sb = new StringBuilder(value.Length + 2);
            AppendQuoted(sb, value);
            return sb.ToString();
        }

        internal static void AppendQuoted(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    internal sealed class JsonBuilder
    {
        /// <summary>
        /// Output accumulates here; ToString returns whatever has been written so far, balanced or
        /// not.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// One flag per open container. It stays true until the container's first member is
        /// written, which tells Key whether a comma is needed.
        /// </summary>
        private readonly Stack<bool> first = new Stack<bool>();

        internal JsonBuilder BeginObject(string key = null) => Open(key, '{');
        internal JsonBuilder EndObject() => Close('}');
        internal JsonBuilder BeginArray(string key = null) => Open(key, '[');
        internal JsonBuilder EndArray() => Close(']');

        internal JsonBuilder Str(string key, string value)
        {
            Key(key);
            // A null value is written as an empty string, unlike Json.Quote, which writes null.
            Json.AppendQuoted(sb, value ?? "");
            return this;
        }

        /// <summary>
        /// Written as a quoted string so the id can be read back exactly through TryReadLong's
        /// string case.
        /// </summary>
        internal JsonBuilder Id(string key, long value) => Str(key, value.ToString(CultureInfo.InvariantCulture));

        internal JsonBuilder Num(string key, long value)
        {
            Key(key);
            sb.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        internal JsonBuilder Num(string key, float value)
        {
            Key(key);
            // Keeps at most three decimals, so 1.23456f is written as 1.235 and 2f as 2.
            sb.Append(value.ToString("0.###", CultureInfo.InvariantCulture));
            return this;
        }

        internal JsonBuilder Bool(string key, bool value)
        {
            Key(key);
            sb.Append(value ? "true" : "false");
            return this;
        }

        internal JsonBuilder Raw(string key, string json)
        {
            Key(key);
            // The text is inserted as is, without checks, so it must already be valid JSON.
            sb.Append(string.IsNullOrEmpty(json) ? "null" : json);
            return this;
        }

        public override string ToString() => sb.ToString();

        private JsonBuilder Open(string key, char bracket)
        {
            // Key runs before the bracket so the comma and key belong to the parent container.
            Key(key);
            sb.Append(bracket);
            first.Push(true);
            return this;
        }

        private JsonBuilder Close(char bracket)
        {
            // Calls to Begin and End must balance. An End with nothing open pops an empty Stack,
            // which throws InvalidOperationException.
            first.Pop();
            sb.Append(bracket);
            return this;
        }

        /// <summary>
        /// Pass a null key for array elements and the root. Example:
        /// BeginObject().Str("a","x").Num("b",2L).EndObject() gives {"a":"x","b":2}. The first flag
        /// for "a" flips to false without a comma, and "b" then finds false and gets one.
        /// </summary>
        private void Key(string key)
        {
            if (first.Count > 0)
            {
                if (first.Peek()) { first.Pop(); first.Push(false); }
                else sb.Append(',');
            }
            if (key != null)
            {
                Json.AppendQuoted(sb, key);
                sb.Append(':');
            }
        }
    }
}
