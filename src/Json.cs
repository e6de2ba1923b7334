/*
 * Builds the text of a flat JSON object from a dictionary. Keys and string values are quoted
 * through Escapa. Null, bool, int and long values are written as bare JSON literals. Every other
 * value is converted with the invariant culture and quoted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Escritor de JSON minimalista.</summary>
public static class Json {
    public static string Obj(Dictionary<string, object> datos) {
        var b = new StringBuilder();
        b.Append('{');
        bool primero = true;
        foreach (var kv in datos) {
            // A comma goes before every entry except the first, so an empty dictionary yields
            // "{}".
            if (!primero) b.Append(',');
            primero = false;
            b.Append(Escapa(kv.Key)).Append(':');
            // Types such as double or decimal reach the last branch and come out quoted, so 1.5
            // becomes "1.5".
            object v = kv.Value;
            if (v == null) b.Append("null");
            else if (v is bool) b.Append((bool)v ? "true" : "false");
            else if (v is int || v is long) b.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else b.Append(Escapa(Convert.ToString(v, CultureInfo.InvariantCulture)));
        }
        b.Append('}');
        return b.ToString();
    }

    public static string Escapa(string s) {
        // Null becomes an empty quoted string, not the JSON literal null.
        if (s == null) return "\"\"";
        var b = new StringBuilder(s.Length + 8);
        b.Append('"');
        foreach (char c in s) {
            switch (c) {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                    else b.Append(c);
                    break;
            }
        }
        b.Append('"');
        return b.ToString();
    }

}
