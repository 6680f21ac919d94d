using System.Collections.Generic;
using System.Text;

namespace SYVAZO.JSON
{
/// <summary>
/// A JSON array of values: JSONObject, JSONArray, string, number, bool or null.
/// </summary>
public class JSONArray : List<object>
{
    public int Length
    {
        get { return Count; }
    }

    /// <summary>
    /// Appends the value and returns this array for chaining.
    /// </summary>
    public JSONArray Put(object value)
    {
        Add(value);
        return this;
    }

    public JSONObject GetJSONObject(int index)
    {
        return this[index] as JSONObject;
    }

    public override string ToString()
    {
        StringBuilder sb=new StringBuilder();
        JSONParser.Encode(sb, this, false, false, 0);
        return sb.ToString();
    }
}
}
