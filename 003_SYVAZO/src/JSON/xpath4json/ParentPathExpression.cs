/*
 * Implements the ".." step, moving from the context reference to its Parent. At the root, where
 * Parent is null, the step yields an empty list, so ".." from the root selects no reference.
 */
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class ParentPathExpression : PathExpression
    {
        protected override IList<JSONReference> StepInto(JSONReference reference)
        {
            var parent = reference.Parent;

            if (parent != null)
            {
                return AddOrSkip(AsList(), parent);
            }

            return AsList();
        }

        public ParentPathExpression() : base("..")
        {
            // noop
        }
    }
}
