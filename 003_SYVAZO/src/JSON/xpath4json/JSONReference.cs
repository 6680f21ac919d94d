/*
 * Wraps a JSON value with a link to the reference it was reached from and, for array elements, the
 * 1-based index path that PathExpression flattening assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
public class JSONReference
{
    public object Value { get; private set; }
    public JSONReference Parent { get; private set; }
    public int[] Indexes { get; private set; }
    
    public override string ToString()
    {        
        return Value?.ToString()??string.Empty;        
    }
    
    public JSONReference NewChild(object value)
    {
        return new JSONReference(value, this);
    }
    
    public JSONReference NewSibling(object value)
    {
        return new JSONReference(value, Parent);
    }
    
    /// <summary>
    /// An element reference is a sibling of the array reference, so its Parent is the array's
    /// parent, not the array.
    /// </summary>
    public JSONReference NewArrayElement(object value, IList<int> indexes)
    {
        JSONReference sibling=NewSibling(value);
        sibling.Indexes=indexes.ToArray();
        return sibling;
    }
    
    /// <summary>
    /// Prefix test: Indexes [2,1] matches [2] and [2,1] but not [2,1,3]; a reference without
    /// indexes never matches.
    /// </summary>
    public bool MatchIndexes(IList<int> match)
    {
        IList<int> my=Indexes;
        if (my!=null)
        {
            if (my.Count<match.Count) return false;
            for(int i=0;i<match.Count;i++)
            {
                if (match[i]!=my[i]) return false;
            }
            return true;
        }
        return false;
    }
    
    public JSONReference(object value, JSONReference parent=null)
    {
        Value=value;
        Parent=parent;       
    }
}
}
