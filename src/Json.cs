/*
 * A JSON object as a dictionary: strings, numbers as double, booleans, nested objects and lists.
 * Lire returns null for anything that is not a well-formed object, and the typed readers give the
 * default when a key is missing or holds another type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Onyx
{
    public sealed class Json : Dictionary<string, object>
    {
        public string Texte(string cle, string defaut) => TryGetValue(cle, out var v) && v is string s ? s : defaut;
        public double Nombre(string cle, double defaut) => TryGetValue(cle, out var v) && v is double d ? d : defaut;
        public int Entier(string cle, int defaut) => (int)Nombre(cle, defaut);
        public long Long(string cle, long defaut) => (long)Nombre(cle, defaut);
        public bool Vrai(string cle) => TryGetValue(cle, out var v) && v is bool b && b;
        public Json Objet(string cle) => TryGetValue(cle, out var v) ? v as Json : null;
        public List<Json> Liste(string cle) => Elements<Json>(cle);
        public List<string> Textes(string cle) => Elements<string>(cle);
        List<T> Elements<T>(string cle) => TryGetValue(cle, out var v) && v is IEnumerable l && !(v is string) ? l.OfType<T>().ToList() : new List<T>();

        public byte[] Octets() => Encoding.UTF8.GetBytes(ToString());

        public override string ToString() { var s = new StringBuilder(); Ecrire(s, this); return s.ToString(); }

        static void Ecrire(StringBuilder s, object v)
        {
            switch (v)
            {
                case null: s.Append("null"); break;
                case string t: Chaine(s, t); break;
                case bool b: s.Append(b ? "true" : "false"); break;
                case Json j:
                    s.Append('{');
                    bool premier = true;
                    foreach (var p in j) { if (!premier) s.Append(','); premier = false; Chaine(s, p.Key); s.Append(':'); Ecrire(s, p.Value); }
                    s.Append('}');
                    break;
                case IEnumerable l:
                    s.Append('[');
                    bool debut = true;
                    foreach (var e in l) { if (!debut) s.Append(','); debut = false; Ecrire(s, e); }
                    s.Append(']');
                    break;
                default: s.Append(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)); break;
            }
        }

        static void Chaine(StringBuilder s, string t)
        {
            s.Append('"');
            foreach (char c in t)
                if (c == '"' || c == '\\') s.Append('\\').Append(c);
                else if (c < ' ') s.Append("\\u").Append(((int)c).ToString("x4"));
                else s.Append(c);
            s.Append('"');
        }

        public static Json Lire(byte[] b, int debut, int longueur)
        {
            try
            {
                var t = Encoding.UTF8.GetString(b, debut, longueur);
                int i = 0;
                var j = Valeur(t, ref i) as Json;
                Blancs(t, ref i);
                return i == t.Length ? j : null;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException) { return null; }
        }

        static void Blancs(string t, ref int i) { while (i < t.Length && char.IsWhiteSpace(t[i])) i++; }

        static object Valeur(string t, ref int i)
        {
            Blancs(t, ref i);
            char c = t[i];
            if (c == '{')
            {
                var j = new Json();
                i++; Blancs(t, ref i);
                if (t[i] == '}') { i++; return j; }
                while (true)
                {
                    Blancs(t, ref i);
                    if (t[i] != '"') throw new FormatException();
                    var cle = Texte(t, ref i);
                    Blancs(t, ref i);
                    if (t[i++] != ':') throw new FormatException();
                    j[cle] = Valeur(t, ref i);
                    Blancs(t, ref i);
                    if (t[i] == ',') { i++; continue; }
                    if (t[i++] == '}') return j;
                    throw new FormatException();
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Blancs(t, ref i);
                if (t[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Valeur(t, ref i));
                    Blancs(t, ref i);
                    if (t[i] == ',') { i++; continue; }
                    if (t[i++] == ']') return l;
                    throw new FormatException();
                }
            }
            if (c == '"') return Texte(t, ref i);
            foreach (var (mot, v) in new[] { ("true", (object)true), ("false", false), ("null", null) })
                if (string.CompareOrdinal(t, i, mot, 0, mot.Length) == 0) { i += mot.Length; return v; }
            int d = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            return double.Parse(t.Substring(d, i - d), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Texte(string t, ref int i)
        {
            var s = new StringBuilder();
            i++;
            while (t[i] != '"')
            {
                char c = t[i++];
                if (c != '\\') { s.Append(c); continue; }
                c = t[i++];
                switch (c)
                {
                    case 'n': s.Append('\n'); break;
                    case 'r': s.Append('\r'); break;
                    case 't': s.Append('\t'); break;
                    case 'b': s.Append('\b'); break;
                    case 'f': s.Append('\f'); break;
                    case 'u': s.Append((char)Convert.ToInt32(t.Substring(i, 4), 16)); i += 4; break;
                    default: s.Append(c); break;
                }
            }
            i++;
            return s.ToString();
        }
    }
}
