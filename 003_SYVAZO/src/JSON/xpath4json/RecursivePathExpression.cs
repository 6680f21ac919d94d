/*
 * Implements the "//" step as a depth-first walk. The inherited evaluation is applied to the
 * context first. Then, for each object reached through ObjectOrData, every member value becomes a
 * child reference and is walked by a recursive call. Results are gathered in visit order, with the
 * context's own matches before those of its descendants, and recursion depth follows the nesting
 * depth of the data.
 */
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class RecursivePathExpression : CurrentPathExpression
    {
        public override IList<JSONReference> Evaluate(JSONReference reference)
        {
            List<JSONReference> result = new List<JSONReference>();

            result.AddRange(base.Evaluate(reference));

            // An array reached directly is expanded, so the members of its objects are descended
            // into as well.
            foreach (var node in ObjectOrData(reference))
            {
                JSONObject current = node.Value as JSONObject;

                if (current != null)
                {
                    foreach (var key in current.Keys)
                    {
                        // The member value is wrapped as a child of the node that owns it and
                        // passes through ObjectOrData before the recursive call.
                        JSONReference child = node.NewChild(current.Get(key));

                        foreach (var firstLevelChild in ObjectOrData(child))
                        {
                            result.AddRange(this.Evaluate(firstLevelChild));
                        }
                    }
                }
            }

            return result;
        }

        public RecursivePathExpression() : base("//")
        {
            // noop
        }
    }
}
