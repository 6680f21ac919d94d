/*
 * Path step that selects by name: an object with that key yields a child reference to its value,
 * and an array element whose first index equals the name read as an integer yields itself. Either
 * result is then filtered by the step's selector.
 */
using System.Collections.Generic;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
public class NamedPathExpression : PathExpression
{    
    protected override IList<JSONReference> StepInto(JSONReference reference)
    {
        JSONObject json=reference.Value as JSONObject;
        if (json!=null && json.Has(Name))
        {
            return AddOrSkip(AsList(), reference.NewChild(json.Get(Name)));
        }
        else
        {
            int index=0;
            // Only the first index is compared, so "2" picks every element flattened from the
            // second outer item.
            if (reference.Indexes!=null && int.TryParse(Name, out index) && reference.MatchIndexes(new List<int>() { index }))
            {
                return AddOrSkip(AsList(), reference);
            }
        }
        return AsList();
    }
    
    public NamedPathExpression(string name) : base(name)
    {
    }
}
}
