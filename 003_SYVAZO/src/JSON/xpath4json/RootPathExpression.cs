/*
 * Implements the "/" step by climbing Parent links from the context to the topmost reference. The
 * rest of the path continues from there with Proceed, so the starting point is the same whatever
 * the context.
 */
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class RootPathExpression : PathExpression
    {
        public override IList<JSONReference> Evaluate(JSONReference reference)
        {
            while (reference.Parent != null)
            {
                reference = reference.Parent;
            }
            
            return Proceed(AsList(reference));
        }

        public RootPathExpression() : base("/")
        {
            // noop
        }
    }
}
