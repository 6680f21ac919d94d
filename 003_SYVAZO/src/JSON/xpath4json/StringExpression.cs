/*
 * Represents a quoted string literal. Evaluation yields one child reference of the context holding
 * the text, and ToString wraps the text in single quotes without escaping.
 */
using System;
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class StringExpression : Expression
    {
        public string Value { get; set; }

        public override string ToString()
        {
            return String.Format("'{0}'", this.Value);
        }

        public override IList<JSONReference> Evaluate(JSONReference reference)
        {
            return AsList(reference.NewChild(this.Value));
        }

        public StringExpression(string value)
        {
            this.Value = value;
        }
    }
}
