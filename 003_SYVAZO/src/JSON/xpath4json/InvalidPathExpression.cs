/*
 * Returned by TryParse when parsing fails: it keeps the exception for ToString, uses "!" as its
 * name, and throws from StepInto, so evaluation fails as soon as it steps into any value.
 */
using System;
using System.Collections.Generic;
using SYVAZO;
using SYVAZO.Utilities;
using SYVAZO.JSON.xpath4json;

namespace SYVAZO.JSON.xpath4json
{
public class InvalidPathExpression : PathExpression
{
    public Exception Error { get; private set; }
    
    protected override IList<JSONReference> StepInto(JSONReference reference)
    {
        throw new NotImplementedException("xpath4json: path expression is invalid");
    }
    
    public override string ToString()
    {
        return "Invalid path: " + Error.Message;
    }
    
    public InvalidPathExpression(Exception ex) : base("!")
    {
        Error=ex;
    }
}
}
