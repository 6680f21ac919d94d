/*
 * Implements the "|" operator as a path step that evaluates both sides against the same reference
 * and concatenates their results, left first. StepInto itself removes no duplicates, so a
 * reference reached by both sides appears twice. The order follows the operands, not document
 * position.
 */
using System;
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class UnionPathExpression : PathExpression
    {
        public Expression Left { get; set; }

        public Expression Right { get; set; }

        public override string ToString()
        {
            return String.Format("{0} | {1}", this.Left.ToString(), this.Right.ToString());
        }

        protected override IList<JSONReference> StepInto(JSONReference reference)
        {
            List<JSONReference> references = new List<JSONReference>();

            // Left must be evaluated before Right for the left-first ordering of the union.
            references.AddRange(this.Left.Evaluate(reference));
            references.AddRange(this.Right.Evaluate(reference));

            return references.AsReadOnly();
        }

        public UnionPathExpression(Expression left, Expression right) : base("|")
        {
            this.Left = left;
            this.Right = right;
        }
    }
}
