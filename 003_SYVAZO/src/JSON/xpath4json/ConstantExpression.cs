/*
 * Implements the constant functions true(), false() and null(). Each evaluates to a single sibling
 * reference of the context holding true, false or null. Because BinaryOperatorExpression's AND and
 * OR test only for a non-empty list, false() and null() still count as true there.
 */
using System;
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class ConstantExpression : Expression
    {
        public enum FUNCTION
        {
            TRUE,
            FALSE,
            NULL
        };

        public FUNCTION Function { get; set; }

        private static readonly Dictionary<FUNCTION, String> _map = new Dictionary<FUNCTION, String>()
        {
            {FUNCTION.TRUE, "true"},
            {FUNCTION.FALSE, "false"},
            {FUNCTION.NULL, "null"}
        };

        public override string ToString()
        {
            // Appends empty parentheses, e.g. TRUE prints as true().
            return _map [this.Function] + "()";
        }

        public override IList<JSONReference> Evaluate(JSONReference reference)
        {
            switch (Function)
            {
                case FUNCTION.TRUE:
                    {
                        return AsList(reference.NewSibling(true));
                    }
                case FUNCTION.FALSE:
                    {
                        return AsList(reference.NewSibling(false));
                    }
                case FUNCTION.NULL:
                    {
                        return AsList(reference.NewSibling(null));
                    }
            }

            // Reached only for a value outside the three enum members, giving an empty list.
            return AsList();
        }

        public ConstantExpression(FUNCTION function)
        {
            this.Function = function;
        }
    }
}
