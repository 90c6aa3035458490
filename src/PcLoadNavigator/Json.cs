/*
 * Recursive-descent JSON reader plus small helpers for writing JSON text. Parse passes one index
 * by reference through ReadValue, which dispatches on the first non-space character to the object,
 * array, string, literal or number reader. Each reader leaves the index just past what it
 * consumed. Results are Dictionary, List, string, double, bool or null. Path, Number and Text read
 * them with type checks instead of casts, so a wrong shape gives null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PcLoadNavigator
{
    /// <summary>
    /// 小さな JSON 読み書き。オブジェクトは Dictionary&lt;string, object&gt;、配列は List&lt;object&gt;、
    /// 数値は double で返す。形が崩れた文字列は FormatException を投げる。
    /// </summary>
    public static class Json
    {
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("JSON がありません");
            int i = 0;
            object value = ReadValue(text, ref i);
            SkipSpace(text, ref i);
            // Anything but whitespace after the first value is rejected, so "1 2" throws.
            if (i != text.Length) throw new FormatException("JSON の後ろに余分な文字があります");
            return value;
        }

        /// <summary>"a.b.c" をたどった値。途中で無ければ null。</summary>
        public static object Path(object node, string path)
        {
            // Each segment must name an object key. Arrays cannot be indexed, so a path that
            // reaches a List returns null.
            string[] keys = path.Split('.');
            for (int k = 0; k < keys.Length; k++)
            {
                var map = node as Dictionary<string, object>;
                if (map == null || !map.TryGetValue(keys[k], out node)) return null;
            }
            return node;
        }

        public static double? Number(object value)
        {
            // Parsed numbers are always doubles, so any other type gives null.
            if (value is double) return (double)value;
            return null;
        }

        public static string Text(object value)
        {
            return value as string;
        }

        public static string Str(string text)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in text ?? string.Empty)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        public static string Num(double value)
        {
            // The "R" format round-trips, so parsing the text back yields the same double.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A leading U+FEFF is also skipped, so text read with a byte order mark still parses.
        /// </summary>
        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF')) i++;
        }

        private static object ReadValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON が途中で終わっています");
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            // This is a prefix match, so "trueX" takes true and leaves "X", which later fails the
            // trailing-text or separator checks.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Any other start falls through to ReadNumber, which throws when no number characters
            // follow.
            return ReadNumber(s, ref i);
        }

        private static bool Word(string s, ref int i, string word)
        {
            // CompareOrdinal returns nonzero when fewer characters remain than the word has, so
            // reading near the end cannot run past the text.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var map = new Dictionary<string, object>();
            // Steps past the '{'.
            i++;
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return map; }
            while (true)
            {
                SkipSpace(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException("キーがありません");
                string key = ReadString(s, ref i);
                SkipSpace(s, ref i);
                Expect(s, ref i, ':');
                // A duplicate key overwrites the earlier value.
                map[key] = ReadValue(s, ref i);
                SkipSpace(s, ref i);
                // After a ',' another key is required, so a trailing comma as in {"a":1,} throws
                // "key missing".
                if (i < s.Length && s[i] == ',') { i++; continue; }
                Expect(s, ref i, '}');
                return map;
            }
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var list = new List<object>();
            i++;
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true)
            {
                // A trailing comma in an array sends ']' to ReadValue, which ends in ReadNumber
                // and throws.
                list.Add(ReadValue(s, ref i));
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                Expect(s, ref i, ']');
                return list;
            }
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("'" + c + "' がありません");
            i++;
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            // Steps past the opening quote.
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end breaks out of the loop and throws "string not
                // closed".
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("\\u が途中で終わっています");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Escapes such as \" , \\ and \/ keep the character after the backslash.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("文字列が閉じていません");
        }

        private static double ReadNumber(string s, ref int i)
        {
            // The run of number characters is taken greedily and then validated by
            // double.TryParse, so "-1.5e3" gives -1500 while "1-2" is read whole and rejected.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double value;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("読めない値があります");
            return value;
        }
    }
}
