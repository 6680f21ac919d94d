/*
 * Steps of a path form a linked chain. Evaluate expands an array into its flattened element
 * references and lets the subclass StepInto each one. Proceed then feeds every result to Next in
 * turn and concatenates what comes back. Selector acts as a predicate: AddOrSkip keeps an item
 * only when the selector returns at least one reference for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
public abstract class PathExpression : Expression
{
    public string Name { get; private set; }
    
    public Expression Selector { get; set; }
    
    public PathExpression Next { get; set; }
    
    public override string ToString()
    {
        // A name containing a space is printed quoted, without its selector or next step.
        if (!Name.Contains(' ')) //Simple - just output as-is
            return Name +
                (Selector!=null?string.Format("[{0}]", Selector.ToString()):string.Empty) +
                (Next!=null?(Name.EndsWith("/")?string.Empty:"/") + Next.ToString():string.Empty);
        //Unusual - a path name with spaces such as .["12th August 2015"].[x=="Complete"]
        return string.Format("\"{0}\"", Name);
    }
    
    /// <summary>
    /// Arrays are expanded here too, so the selector tests each element rather than the array as a
    /// whole.
    /// </summary>
    protected IList<JSONReference> AddOrSkip(IList<JSONReference> list, JSONReference reference)
    {
        foreach(JSONReference r in ObjectOrData(reference))
        {
            if (Selector==null) list.Add(r);            
            else if (Selector.Evaluate(r).Count()>0) list.Add(r);
        }
        return list;
    }
    
    protected virtual IList<JSONReference> StepInto(JSONReference reference)
    {
        throw new NotImplementedException();
    }

    public override IList<JSONReference> Evaluate(JSONReference reference)
    {
        List<JSONReference> results=new List<JSONReference>();
        foreach(var r in ObjectOrData(reference))
            results.AddRange(StepInto(r));
        return Proceed(results);
    }

    protected IList<JSONReference> Proceed(IList<JSONReference> results)
    {
        if (Next!=null)
        {
            List<JSONReference> nextResults=new List<JSONReference>();
            foreach(JSONReference r in results)
                nextResults.AddRange(Next.Evaluate(r));            
            // With a next step, the combined results come back as a read-only list; without one,
            // the list passed in is returned.
            return nextResults.AsReadOnly();
        }
        
        return results;
    }
    
    protected PathExpression(string name)
    {
        Name=name;
    }
    
    protected static IList<JSONReference> ObjectOrData(JSONReference reference)
    {
        JSONArray array=reference.Value as JSONArray;
        if (array!=null) return FlattenArrays(array, reference, new List<int>());
        return new List<JSONReference>() { reference };
    }
    
    /// <summary>
    /// Nested arrays are flattened depth first: [[a,b],c] gives a with [1,1], b with [1,2] and c
    /// with [2]. Each of these is a sibling of the array reference.
    /// </summary>
    static IList<JSONReference> FlattenArrays(JSONArray array, JSONReference sibling, IList<int> previousIndexes)
    {
        List<JSONReference> list=new List<JSONReference>();
        for(int i=0;i<array.Count;i++)
        {
            //Note JSON standard indexes arrays from 0, however, xpath expects the first index to be 1
            var indexes=new List<int>(previousIndexes);
            indexes.Add(i+1);
            JSONArray child=array[i] as JSONArray;
            if (child!=null)
            {
                list.AddRange(FlattenArrays(child, sibling, indexes));
            }
            else            
                list.Add(sibling.NewArrayElement(array[i], indexes));
        }
        return list;
    }
}
}
