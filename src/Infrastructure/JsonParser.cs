/*
 * Reads the backend's and Twitch's JSON answers by scanning the text, without building a document.
 * A key is looked up among the shallowest keys of the text given (the fields of the outermost
 * object, or of the first object of an array's content), so a nested field of the same name is
 * not taken for it. Strings are skipped with their escapes, so braces, brackets, quotes and commas
 * inside them do not count. A missing key, or a value of another kind than asked, gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WorldOfRim.Infrastructure
{
    public static class JsonParser
    {
        /// <summary>The string value of key, unescaped; a number or true/false as its text; null otherwise.</summary>
        public static string ExtractString(string json, string key)
        {
            int start = FindValue(json, key);
            if (start < 0) return null;
            if (json[start] == '"') return ReadString(json, start, out _);
            if (json[start] == '{' || json[start] == '[') return null;
            string token = ReadToken(json, start);
            return token == "null" ? null : token;
        }

        /// <summary>The text of a number value, e.g. "-12" or "0.5"; null when the value is not a number.</summary>
        public static string ExtractNumber(string json, string key)
        {
            int start = FindValue(json, key);
            if (start < 0) return null;
            string token = ReadToken(json, start);
            double unused;
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out unused) ? token : null;
        }

        /// <summary>The whole object value of key, braces included.</summary>
        public static string ExtractObject(string json, string key)
        {
            int start = FindValue(json, key);
            if (start < 0 || json[start] != '{') return null;
            return json.Substring(start, SkipValue(json, start) - start);
        }

        /// <summary>What stands between the brackets of the array value of key ("" for an empty array).</summary>
        public static string ExtractArrayContent(string json, string key)
        {
            int start = FindValue(json, key);
            if (start < 0 || json[start] != '[') return null;
            int end = SkipValue(json, start);
            return json.Substring(start + 1, end - start - 2);
        }

        /// <summary>The first object in the text, e.g. the first row of a "[...]" answer; null when there is none.</summary>
        public static string ExtractFirstObject(string json)
        {
            string[] objects = SplitObjects(json);
            return objects.Length > 0 ? objects[0] : null;
        }

        /// <summary>
        /// Every object that is not inside another object, in order: the rows of "[{..},{..}]" or
        /// of an array's content "{..},{..}". Null or empty text gives an empty array.
        /// </summary>
        public static string[] SplitObjects(string json)
        {
            var objects = new List<string>();
            if (json == null) return objects.ToArray();
            int i = 0;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"') { ReadString(json, i, out i); continue; }
                if (c == '{')
                {
                    int end = SkipValue(json, i);
                    objects.Add(json.Substring(i, end - i));
                    i = end;
                    continue;
                }
                i++;
            }
            return objects.ToArray();
        }

        /// <summary>"#RRGGBB" or "#RRGGBBAA", the '#' optional, as the stored rows write colours.</summary>
        public static bool TryParseHexColor(string hex, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(hex)) return false;
            string h = hex.Trim().TrimStart('#');
            if (h.Length != 6 && h.Length != 8) return false;
            uint value;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) return false;
            if (h.Length == 6) value = (value << 8) | 0xFF;
            color = new Color(((value >> 24) & 0xFF) / 255f, ((value >> 16) & 0xFF) / 255f,
                              ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }

        /// <summary>Whole calendar months from an ISO 8601 date until now (UTC); 0 for unreadable or future dates.</summary>
        public static int CalculateMonthsSince(string isoDate)
        {
            DateTime since;
            if (!DateTime.TryParse(isoDate, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since)) return 0;
            DateTime now = DateTime.UtcNow;
            int months = (now.Year - since.Year) * 12 + now.Month - since.Month;
            if (now.Day < since.Day || (now.Day == since.Day && now.TimeOfDay < since.TimeOfDay)) months--;
            return Math.Max(0, months);
        }

        /// <summary>
        /// Index of the value of the shallowest occurrence of key ("key": value) in json, -1 when
        /// the key is absent.
        /// </summary>
        private static int FindValue(string json, string key)
        {
            if (json == null || key == null) return -1;
            int depth = 0, bestDepth = int.MaxValue, best = -1;
            int i = 0;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    string name = ReadString(json, i, out int after);
                    int colon = SkipSpace(json, after);
                    if (colon < json.Length && json[colon] == ':' && name == key && depth < bestDepth)
                    {
                        bestDepth = depth;
                        best = SkipSpace(json, colon + 1);
                    }
                    i = after;
                    continue;
                }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
                i++;
            }
            return best < json.Length ? best : -1;
        }

        /// <summary>Index just past the value starting at start (string, object, array or bare token).</summary>
        private static int SkipValue(string json, int start)
        {
            char c = json[start];
            if (c == '"') { ReadString(json, start, out int after); return after; }
            if (c != '{' && c != '[') return start + ReadToken(json, start).Length;
            int depth = 0;
            int i = start;
            while (i < json.Length)
            {
                char d = json[i];
                if (d == '"') { ReadString(json, i, out i); continue; }
                if (d == '{' || d == '[') depth++;
                else if ((d == '}' || d == ']') && --depth == 0) return i + 1;
                i++;
            }
            return json.Length;
        }

        /// <summary>Unescapes the string literal whose opening quote is at start; after is the index past its closing quote.</summary>
        private static string ReadString(string json, int start, out int after)
        {
            var sb = new StringBuilder();
            int i = start + 1;
            while (i < json.Length && json[i] != '"')
            {
                char c = json[i++];
                if (c != '\\' || i >= json.Length) { sb.Append(c); continue; }
                char e = json[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 <= json.Length && ushort.TryParse(json.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    default: sb.Append(e); break;
                }
            }
            after = Math.Min(i + 1, json.Length);
            return sb.ToString();
        }

        /// <summary>A bare value such as 42, -0.5, true or null.</summary>
        private static string ReadToken(string json, int start)
        {
            int i = start;
            while (i < json.Length && json[i] != ',' && json[i] != '}' && json[i] != ']' && !char.IsWhiteSpace(json[i])) i++;
            return json.Substring(start, i - start);
        }

        private static int SkipSpace(string json, int i)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i;
        }
    }
}
