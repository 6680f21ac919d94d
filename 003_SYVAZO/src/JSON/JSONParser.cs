using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace SYVAZO.JSON
{
/// <summary>
/// Reads JSON text into JSONObject, JSONArray, string, long, double, bool and null, and writes
/// those values back as JSON text.
/// </summary>
public class JSONParser
{
    /// <summary>
    /// The whole input text. _position is the index of the next unread character and never moves
    /// backwards.
    /// </summary>
    protected readonly string _json;
    protected int _position;

    /// <summary>
    /// Protected, so outside code parses through JsonDecode, which also refuses text left after the
    /// value.
    /// </summary>
    protected JSONParser(string json)
    {
        _json=json ?? throw new ArgumentNullException(nameof(json));
    }

    /// <summary>
    /// A whole number that fits in a long comes back as long, any other number as double.
    /// Malformed text throws a FormatException.
    /// </summary>
    public static object JsonDecode(string json)
    {
        JSONParser parser=new JSONParser(json);
        object value=parser.ReadValue();
        // Only whitespace may follow the top-level value, so "{\"a\":1} x" fails here.
        parser.SkipWhitespace();
        if (parser._position<json.Length) throw parser.Error("unexpected text after the value");
        return value;
    }

    protected FormatException Error(string message)
    {
        return new FormatException(string.Format("JSONParser: {0} at position {1}.", message, _position));
    }

    protected void SkipWhitespace()
    {
        // Only the four JSON whitespace characters are skipped. Any other space character reaches
        // ReadValue and is refused as unexpected.
        while (_position<_json.Length && (_json[_position]==' ' || _json[_position]=='\t' || _json[_position]=='\r' || _json[_position]=='\n'))
            _position++;
    }

    /// <summary>
    /// Looks at the next non-whitespace character without consuming it. At end of text it throws
    /// rather than return a sentinel.
    /// </summary>
    protected char Next()
    {
        SkipWhitespace();
        if (_position>=_json.Length) throw Error("unexpected end of text");
        return _json[_position];
    }

    protected void Expect(char c)
    {
        if (Next()!=c) throw Error(string.Format("expected '{0}'", c));
        _position++;
    }

    protected object ReadValue()
    {
        char c=Next();
        switch (c)
        {
            case '{': return ReadObject();
            case '[': return ReadArray();
            case '"': return ReadString();
            case 't': return ReadWord("true", true);
            case 'f': return ReadWord("false", false);
            case 'n': return ReadWord("null", null);
        }
        if (c=='-' || char.IsDigit(c)) return ReadNumber();
        throw Error(string.Format("unexpected character '{0}'", c));
    }

    protected object ReadWord(string word, object value)
    {
        // When fewer characters remain than the word needs, CompareOrdinal compares the shorter
        // part and the result is nonzero. So "tru" at the end of the text gives a FormatException,
        // not an index error.
        if (string.CompareOrdinal(_json, _position, word, 0, word.Length)!=0) throw Error("unknown word");
        _position+=word.Length;
        return value;
    }

    protected JSONObject ReadObject()
    {
        JSONObject json=new JSONObject();
        Expect('{');
        // An empty object is handled before the loop because the loop always demands a quoted key.
        // That key demand also makes a trailing comma, as in "{\"a\":1,}", fail.
        if (Next()=='}') { _position++; return json; }
        while (true)
        {
            if (Next()!='"') throw Error("expected a quoted key");
            string key=ReadString();
            Expect(':');
            json.Put(key, ReadValue());
            if (Next()==',') { _position++; continue; }
            Expect('}');
            return json;
        }
    }

    protected JSONArray ReadArray()
    {
        JSONArray array=new JSONArray();
        Expect('[');
        // Handled here for the same reason as in ReadObject. After a comma ReadValue meets ']' and
        // throws, so "[1,]" is refused.
        if (Next()==']') { _position++; return array; }
        while (true)
        {
            array.Add(ReadValue());
            if (Next()==',') { _position++; continue; }
            Expect(']');
            return array;
        }
    }

    protected string ReadString()
    {
        StringBuilder sb=new StringBuilder();
        // Steps past the opening quote. Callers have already seen it: ReadValue's switch, or
        // ReadObject's key check.
        _position++;
        while (_position<_json.Length)
        {
            char c=_json[_position++];
            if (c=='"') return sb.ToString();
            // JSON forbids raw characters below U+0020 inside a string, so they must be escaped.
            if (c<' ') throw Error("control character in string");
            if (c!='\\') { sb.Append(c); continue; }
            // A backslash as the last character leaves the loop and ends in the "unterminated
            // string" error.
            if (_position>=_json.Length) break;
            char e=_json[_position++];
            switch (e)
            {
                case '"': case '\\': case '/': sb.Append(e); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    // Takes exactly four hex digits, so the value is at most 0xFFFF and fits one
                    // char. A surrogate pair arrives as two escapes appended in turn.
                    if (_position+4>_json.Length || !int.TryParse(_json.Substring(_position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        throw Error("invalid \\u escape");
                    sb.Append((char)code);
                    _position+=4;
                    break;
                default: throw Error(string.Format("invalid escape \\{0}", e));
            }
        }
        throw Error("unterminated string");
    }

    protected object ReadNumber()
    {
        int start=_position;
        while (_position<_json.Length && "+-0123456789.eE".IndexOf(_json[_position])>=0) _position++;
        string text=_json.Substring(start, _position-start);
        // Long is tried first, so "12" stays long while "12.0" and "1e3" become double. A whole
        // number past long range, such as 9223372036854775808, also comes back as double.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole)) return whole;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
        throw Error(string.Format("invalid number {0}", text));
    }

    /// <summary>
    /// Writes a value as JSON text; numbers in the invariant culture, a DateTime as ISO 8601 text,
    /// and NaN or infinity as null, which JSON has no number for.
    /// </summary>
    internal static void Encode(StringBuilder sb, object value, bool indent, bool escapeNonAscii, int level)
    {
        switch (value)
        {
            case null:
                sb.Append("null");
                break;
            case string s:
                EncodeString(sb, s, escapeNonAscii);
                break;
            case bool b:
                sb.Append(b?"true":"false");
                break;
            // This guarded case must stay above the plain double case, or NaN and infinity would
            // be written as text JSON cannot read.
            case double d when double.IsNaN(d) || double.IsInfinity(d):
                sb.Append("null");
                break;
            case double d:
                // "R" round-trips, so decoding the text gives back the same double; 1.5 is written
                // as "1.5".
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                break;
            case float f:
                sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                break;
            case DateTime dt:
                EncodeString(sb, dt.ToString("o", CultureInfo.InvariantCulture), escapeNonAscii);
                break;
            // The type codes SByte through Decimal cover the integer types and decimal; float and
            // double are caught above. Char and DateTime fall outside this range, and char ends up
            // in the default case as a string.
            case IConvertible n when n.GetTypeCode()>=TypeCode.SByte && n.GetTypeCode()<=TypeCode.Decimal:
                sb.Append(n.ToString(CultureInfo.InvariantCulture));
                break;
            case JSONObject json:
                sb.Append('{');
                int i=0;
                // Keys are written in the object's enumeration order. ReadsAndWritesJson relies on
                // that order matching the input.
                foreach (DictionaryEntry entry in json)
                {
                    if (i++>0) sb.Append(',');
                    NewLine(sb, indent, level+1);
                    EncodeString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), escapeNonAscii);
                    sb.Append(indent?": ":":");
                    Encode(sb, entry.Value, indent, escapeNonAscii, level+1);
                }
                // An object with no entries is written as "{}" with no line break, even when
                // indenting.
                if (i>0) NewLine(sb, indent, level);
                sb.Append('}');
                break;
            case JSONArray array:
                sb.Append('[');
                for (int j=0;j<array.Count;j++)
                {
                    if (j>0) sb.Append(',');
                    NewLine(sb, indent, level+1);
                    Encode(sb, array[j], indent, escapeNonAscii, level+1);
                }
                if (array.Count>0) NewLine(sb, indent, level);
                sb.Append(']');
                break;
            default:
                // Any other value is written as its invariant-culture text in quotes, so it
                // decodes back as a string, not as its own type.
                EncodeString(sb, Convert.ToString(value, CultureInfo.InvariantCulture), escapeNonAscii);
                break;
        }
    }

    static void NewLine(StringBuilder sb, bool indent, int level)
    {
        // Two spaces per level, so level 2 gives a newline followed by four spaces.
        if (indent) sb.Append('\n').Append(' ', level*2);
    }

    static void EncodeString(StringBuilder sb, string s, bool escapeNonAscii)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c<' ' || (escapeNonAscii && c>'~')) sb.AppendFormat("\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
}
