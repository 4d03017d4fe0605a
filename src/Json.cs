/*
 * Converts between JSON text and plain .NET values without an outside library. Parse moves one
 * index, passed by reference, through Val and Str. Objects become Dictionary<string, object>,
 * arrays become List<object>, and every number becomes a double. Write walks a value recursively
 * into a single StringBuilder, and it also renders Revit ids, points, elements and parameters
 * through Look and Link. The small typed readers at the end pull arguments out of parsed objects
 * and return a default when a key is missing or holds the wrong kind of value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
namespace SelreRel
{
    // Tiny JSON (the plugin does not ship JSON.NET).
    public sealed class RawJson { public readonly string Text; public RawJson(string t) { Text = t; } public override string ToString() { return Text; } }

    public static class J
    {
        /// <summary>
        /// Reads one value from the start of the text; characters after that value are never looked
        /// at.
        /// </summary>
        public static object Parse(string s) { int i = 0; return Val(s, ref i); }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Val(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON ended early");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                // An empty object returns here, before the loop that requires a key.
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    var k = Str(s, ref i);
                    Ws(s, ref i); if (s[i] != ':') throw new FormatException("expected : in JSON");
                    // A repeated key keeps its last value, because the indexer overwrites the
                    // earlier one.
                    i++; d[k] = Val(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    // Anything other than a comma ends the members; the closing brace is checked
                    // after the loop.
                    break;
                }
                if (s[i] != '}') throw new FormatException("expected , or } in JSON");
                i++; return d;
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(Val(s, ref i));
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    break;
                }
                if (s[i] != ']') throw new FormatException("expected , or ] in JSON");
                i++; return list;
            }
            if (c == '"') return Str(s, ref i);
            // Literals match only their exact lowercase spelling.
            if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return true; }
            if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return null; }
            // A number is the longest run of sign, digit, point and exponent characters, parsed
            // with the invariant culture, so "1e3" gives 1000.0 and "-2.5" gives -2.5 whatever the
            // machine's decimal separator is.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException("bad JSON at " + i);
            return double.Parse(s.Substring(start, i - start), System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Expects the index on the opening quote and leaves it just past the closing quote.
        /// </summary>
        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("expected a string in JSON");
            i++; var b = new StringBuilder();
            while (s[i] != '"')
            {
                char ch = s[i++];
                if (ch != '\\') { b.Append(ch); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: b.Append(e); break;
                }
            }
            i++; return b.ToString();
        }

        public static string Write(object o) { var b = new StringBuilder(); W(o, b, 0); return b.ToString(); }
        static void W(object o, StringBuilder b, int depth)
        {
            // Nesting deeper than 12 levels is cut off with a quoted ellipsis, so very deep or
            // self-referencing structures can't recurse without end.
            if (depth > 12) { b.Append("\"…\""); return; }
            if (o == null) { b.Append("null"); return; }
            // RawJson text is spliced in unchanged, so it must already be valid JSON.
            if (o is RawJson) { b.Append(((RawJson)o).Text); return; }
            // Strings are handled before the IEnumerable case below; otherwise a string would be
            // written as an array of characters.
            if (o is string) { b.Append(Look.Js((string)o)); return; }
            if (o is bool) { b.Append((bool)o ? "true" : "false"); return; }
            if (o is double || o is float || o is decimal) { b.Append(Look.N(Convert.ToDouble(o))); return; }
            if (o is int || o is long || o is short || o is byte || o is uint || o is ulong)
            { b.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)); return; }
            // Enums are written as their member name, quoted.
            if (o is System.Enum) { b.Append(Look.Js(o.ToString())); return; }
            if (o is ElementId) { b.Append(((ElementId)o).ToString()); return; }
            if (o is XYZ)
            {
                var p = (XYZ)o;
                b.Append("[" + Look.N(p.X) + "," + Look.N(p.Y) + "," + Look.N(p.Z) + "]");
                return;
            }
            // An element becomes its summary object with no extra fields.
            if (o is Element) { b.Append(Link.Summary((Element)o, null)); return; }
            if (o is Parameter) { var p = (Parameter)o; b.Append(Look.Js(Look.Value(p.Element != null ? p.Element.Document : null, p))); return; }
            // Dictionaries are handled before the general enumerable case, so they become objects
            // rather than arrays of entries; each key is converted to text.
            if (o is System.Collections.IDictionary)
            {
                b.Append('{');
                var first = true;
                foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)o)
                {
                    if (!first) b.Append(',');
                    first = false;
                    b.Append(Look.Js(Convert.ToString(entry.Key))).Append(':');
                    W(entry.Value, b, depth + 1);
                }
                b.Append('}');
                return;
            }
            if (o is System.Collections.IEnumerable)
            {
                b.Append('[');
                int n = 0;
                foreach (var v in (System.Collections.IEnumerable)o)
                {
                    if (n > 0) b.Append(',');
                    // At most 5000 items are written. On the 5001st the comma is already in place,
                    // so the marker string takes that slot and the loop stops.
                    if (++n > 5000) { b.Append("\"… more\""); break; }
                    W(v, b, depth + 1);
                }
                b.Append(']');
                return;
            }
            b.Append(Look.Js(o.ToString()));
        }

        // ------- little helpers for the op code --------
        public static string S(Dictionary<string, object> a, string k, string dflt = null)
        {
            // Any non-null value is turned into text, so a parsed number 3 comes back as "3".
            object v; return (a != null && a.TryGetValue(k, out v) && v != null) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : dflt;
        }
        public static bool B(Dictionary<string, object> a, string k, bool dflt = false)
        {
            // Only a real JSON boolean counts; the string "true" gives the default.
            object v; return (a != null && a.TryGetValue(k, out v) && v is bool) ? (bool)v : dflt;
        }
        public static double D(Dictionary<string, object> a, string k, double dflt)
        {
            // Only doubles count, which every parsed number is; a quoted "5" gives the default.
            object v; return (a != null && a.TryGetValue(k, out v) && v is double) ? (double)v : dflt;
        }
        public static List<object> L(Dictionary<string, object> a, string k)
        {
            // A missing or non-array value gives a new empty list that is not stored back into the
            // arguments.
            object v; return (a != null && a.TryGetValue(k, out v) && v is List<object>) ? (List<object>)v : new List<object>();
        }
        /// <summary>
        /// Null or any non-object value gives an empty dictionary, so callers never get null.
        /// </summary>
        public static Dictionary<string, object> O(object v) { return v as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    }
}
