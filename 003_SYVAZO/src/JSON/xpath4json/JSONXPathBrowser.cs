/*
 * Runs xpath4json path expressions over one JSON document held as the root JSONReference. Parse
 * passes the text to Compiler.Build. SelectMany and SelectSingle evaluate a parsed PathExpression
 * from a given reference, or from the root when none is passed. The static Evaluate and Compare
 * build a throwaway browser over an object of arguments to test a condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
public class JSONXPathBrowser
{
    protected JSONReference _document;
    
    /// <summary>
    /// Any parse exception is caught; expression then holds an InvalidPathExpression carrying it,
    /// never null.
    /// </summary>
    public bool TryParse(string xpath, out PathExpression expression)
    {
        try { expression=Parse(xpath); return true; }
        catch(Exception ex) { expression=new InvalidPathExpression(ex); }
        return false;
    }
    
    public PathExpression Parse(string xpath)
    {
        return  Compiler.Build(xpath);
    }
    
    public IList<JSONReference> SelectMany(string xpath, JSONReference current=null)
    {
        return SelectMany(Parse(xpath), current);
    }

    public IList<JSONReference> SelectMany(PathExpression expression, JSONReference current=null)
    {
        current=current??_document;
        return expression.Evaluate(current);
    }

    public object SelectSingle(string xpath, JSONReference current=null)
    {
        return SelectSingle(Parse(xpath), current);
    }
    
    /// <summary>
    /// Zero results give null, one gives its Value, and more than one throws.
    /// </summary>
    public object SelectSingle(PathExpression expression, JSONReference current=null)
    {
        current=current??_document;
        IList<JSONReference> results=expression.Evaluate(current);
        if (results.Count()>1) 
            throw new Exception(string.Format("xpath4json: {0} results were returned, when expecting zero or one result.", results.Count()));
        else if (results.Count()==1) return results.First().Value;
        return null;
    }
    
    public override string ToString()
    {
        return _document.ToString();
    }
    
    /// <summary>
    /// Each parameter is stored under key p0, p1 and so on in a JSONObject. The placeholders are
    /// filled with the key names rather than the values, and the result is wrapped as the selector
    /// .[expr] on that object. The root comes back only when the selector matches, so a JSONObject
    /// result means true. Types other than null, string, bool, double, int, long and DateTime
    /// throw.
    /// </summary>
    public static bool Evaluate(string expressionFormat, params object[] parameters)
    {
        parameters=parameters??new object[0];
        JSONObject args=new JSONObject();
        for(int i=0;i<parameters.Length;i++)
        {
            if (parameters[i]!=null && !(parameters[i] is string) && 
                !(parameters[i] is bool) && 
                !(parameters[i] is double) && 
                !(parameters[i] is int) && 
                !(parameters[i] is long) && 
                !(parameters[i] is DateTime))
                throw new Exception(string.Format("xpath4json: evaluate: parameter {0} is of unsupported type {1}", i, parameters[i].GetType()));
                
            args.Add(string.Format("p{0}",i), parameters[i]);
        }
        object[] pl=new object[args.Keys.Count];
        args.Keys.CopyTo(pl,0);
        string expr=string.Format(expressionFormat, pl);
        JSONXPathBrowser nav=new JSONXPathBrowser(args);
        object result=nav.SelectSingle(string.Format(".[{0}]", expr));
        return (result is JSONObject);
    }
    
    public static bool Compare(object left, string op, object right)
    {
        StringBuilder sb=new StringBuilder();
        
        // Numeric operands are wrapped in number(); for example, Compare(3, ">", "x") builds
        // "number({0})>{1}" before calling Evaluate.
        if (left is double || left is int || left is long) sb.Append("number({0})");
        else sb.Append("{0}");
        sb.Append(op);
        if (right is double || right is int || right is long) sb.Append("number({1})");
        else sb.Append("{1}");
        return Evaluate(sb.ToString(), left, right);
    }
    
    public JSONXPathBrowser(string json) : this(new JSONReference(JSONParser.JsonDecode(json)))
    {
    }
    
    public JSONXPathBrowser(JSONObject json) : this(new JSONReference(json))
    {
    }
    
    public JSONXPathBrowser(JSONArray json) : this(new JSONReference(json))
    {
    }

    public JSONXPathBrowser(JSONReference json)
    {
        _document=json;
    }
    
    private JSONXPathBrowser() : this(new JSONReference(null))
    {        
    }
}
}
