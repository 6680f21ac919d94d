using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
/// <summary>
/// Adds row and cell selection on top of path evaluation.
/// </summary>
public class JSONSpreadsheet : JSONXPathBrowser
{

    //Gets all rows that match an XPath expression. 
    //If only the JSONSpreadsheet has been specified as the root, this is equivalent to a simple XPath expression.
    //However, if current is already pointed at a specific table row, this will return all the rows that match the XPath expression - 
    //which can be used for relative searching within a spreadsheet.
    public IList<JSONReference> SelectRows(string xpath, JSONReference current=null)
    {
        current=current??_document;
        List<JSONReference> references=new List<JSONReference>();
        
        JSONArray json=current.Value as JSONArray;
        // An empty path on an array gives one row per item. The rows are children of current, and
        // nested arrays are not flattened.
        if (json!=null && string.IsNullOrEmpty(xpath))
        {
            foreach(object o in json) references.Add(current.NewChild(o));
            return references;
        }
        if (current.Value is JSONObject && string.IsNullOrEmpty(xpath))
        {
            // The row wraps the same object as a child of current.
            references.Add(current.NewChild(current.Value));
            return references;
        }
        
        JSONObject jo=current.Value as JSONObject;
        if (jo!=null)
        {
            // An exact key match is tried before parsing, so keys with spaces or path characters
            // work directly.
            if (jo.Has(xpath))
            {
                JSONArray ja=jo.Opt(xpath) as JSONArray;
                if (ja!=null)
                {                
                    foreach(object o in ja) references.Add(current.NewChild(o));
                    return references;
                }
                else
                {
                    references.Add(current.NewChild(jo.Opt(xpath)));
                    return references;            
                }
            }
        }
        else if (current.Parent!=null && !string.IsNullOrEmpty(xpath))
        {
            //Look up the tree to see if a parent object has the field we are looking for...
            JSONReference r=current.Parent;
            while(r!=null && !(r.Value is JSONObject)) r=r.Parent;
            JSONObject parentJson=r?.Value as JSONObject;
            if (parentJson!=null && parentJson.Has(xpath))
            {
                references.Add(current.NewChild(current.Value));
                return references;            
            }
        }
        else if (string.IsNullOrEmpty(xpath))
            return new List<JSONReference>();
            
        PathExpression path;
        // An unparsable path gives no rows instead of throwing.
        if (!TryParse(xpath, out path)) return new List<JSONReference>();
        return SelectMany(path, current);
    }
    
    public object SelectCell(string xpath, JSONReference current=null)
    {
        current=current??_document;
        IList<JSONReference> rows=SelectRows(xpath, current);
        // More than one row throws. No rows gives null.
        if (rows.Count>1) throw new Exception(string.Format("SelectCell: The expression {0} resulted in {1} values.",
            xpath??"", rows.Count));
        if (rows.Count<=0) return null;
        return rows[0].Value;
    }
    
    public JSONSpreadsheet(string json) : base(json)
    {
    }
    
    public JSONSpreadsheet(JSONObject json) : base(json)
    {
    }
    
    public JSONSpreadsheet(JSONArray json) : base(json)
    {
    }
    
    public JSONSpreadsheet(JSONReference json) : base(json)
    {
    }
}
}
