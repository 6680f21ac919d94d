using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace SYVAZO.JSON
{
/// <summary>
/// A JSON object whose keys keep the order in which they were added.
/// </summary>
public class JSONObject : OrderedDictionary
{
    public JSONObject()
    {
    }

    /// <summary>
    /// Parses JSON text; text that is not a JSON object throws.
    /// </summary>
    public JSONObject(string json)
    {
        JSONObject parsed=JSONParser.JsonDecode(json) as JSONObject;
        if (parsed==null) throw new FormatException("JSONObject: the text is not a JSON object.");
        foreach(DictionaryEntry entry in parsed) Add(entry.Key, entry.Value);
    }

    /// <summary>
    /// Sets the value of a key, replacing any earlier value, and returns this object for chaining.
    /// </summary>
    public JSONObject Put(string key, object value)
    {
        this[key]=value;
        return this;
    }

    public bool Has(string key)
    {
        return Contains(key);
    }

    public object Get(object key)
    {
        if (!Contains(key)) throw new KeyNotFoundException(string.Format("JSONObject[\"{0}\"] not found.", key));
        return this[key];
    }

    /// <summary>
    /// Null when the key is missing.
    /// </summary>
    public object Opt(string key)
    {
        return this[key];
    }

    public string GetString(string key)
    {
        return Convert.ToString(Get(key), CultureInfo.InvariantCulture);
    }

    public string OptString(string key)
    {
        object value=Opt(key);
        return value==null?null:Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public JSONObject GetJSONObject(string key)
    {
        return Get(key) as JSONObject ?? throw new InvalidCastException(string.Format("JSONObject[\"{0}\"] is not a JSONObject.", key));
    }

    public JSONObject OptJSONObject(string key)
    {
        return Opt(key) as JSONObject;
    }

    public JSONArray GetJSONArray(string key)
    {
        return Get(key) as JSONArray ?? throw new InvalidCastException(string.Format("JSONObject[\"{0}\"] is not a JSONArray.", key));
    }

    public bool OptBoolean(string key)
    {
        return Opt(key) is bool value && value;
    }

    public override string ToString()
    {
        return ToString(false, false);
    }

    /// <summary>
    /// JSON text, indented by two spaces when indent is set; escapeNonAscii writes every character
    /// outside ASCII as \uXXXX.
    /// </summary>
    public string ToString(bool indent, bool escapeNonAscii)
    {
        StringBuilder sb=new StringBuilder();
        JSONParser.Encode(sb, this, indent, escapeNonAscii, 0);
        return sb.ToString();
    }
}
}
