/*
 * Implements the "." step, whose step yields the context reference itself, passed through
 * AddOrSkip into a fresh list. The protected constructor lets subclasses such as
 * RecursivePathExpression reuse this step under another name.
 */
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class CurrentPathExpression : PathExpression
    {
        protected override IList<JSONReference> StepInto(JSONReference reference)
        {
            return AddOrSkip(AsList(), reference);
        }

        public CurrentPathExpression() : base(".")
        {
            // noop
        }

        protected CurrentPathExpression(string name) : base(name)
        {
            // noop
        }
    }
}
