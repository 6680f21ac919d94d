/*
 * Base of the query expression tree: the string overload decodes JSON text, wraps the root in a
 * parentless JSONReference and dispatches to the virtual overload, which subclasses override and
 * the base leaves unimplemented.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
public abstract class Expression
{    
    public IList<JSONReference> Evaluate(string jsonString)
    {
        return Evaluate(new JSONReference(JSONParser.JsonDecode(jsonString)));
    }
    
    public virtual IList<JSONReference> Evaluate(JSONReference reference)
    {
        throw new NotImplementedException();
    }
    
    protected IList<JSONReference> AsList(params JSONReference[] values)
    {
        return values.ToList();
    }
}
}
