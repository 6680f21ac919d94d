/*
 * Evaluates the one-argument functions not(), string(), number() and count(), plus plain
 * parenthesised grouping. The argument expression is evaluated once against the context, and each
 * function then inspects the resulting list. GROUPING and NOT reduce it to existence, STRING and
 * NUMBER take the value of its first reference, and COUNT takes its length. The public static
 * Number helper performs the value-to-double conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace SYVAZO.JSON.xpath4json
{
    public class FunctionExpression : Expression
    {
        public enum FUNCTION
        {
            GROUPING,
            NOT,
            STRING,
            NUMBER,
            COUNT
        };

        public FUNCTION Function { get; set; }

        public Expression Expression { get; set; }

        /// <summary>
        /// GROUPING maps to an empty name, so ToString prints just the parenthesised argument.
        /// </summary>
        private static readonly Dictionary<FUNCTION, String> _map = new Dictionary<FUNCTION, String>()
        {
            {FUNCTION.GROUPING, ""},
            {FUNCTION.NOT, "not"},
            {FUNCTION.STRING, "string"},
            {FUNCTION.NUMBER, "number"},
            {FUNCTION.COUNT, "count"}
        };

        public override string ToString()
        {
            return _map[this.Function] + "(" + this.Expression.ToString() + ")";
        }

        public override IList<JSONReference> Evaluate(JSONReference reference)
        {
            var exists = this.Expression.Evaluate(reference);

            switch (Function)
            {
                // Grouping collapses its argument to existence: a non-empty result becomes a
                // single true sibling, so the grouped values themselves are not passed through.
                case FUNCTION.GROUPING:
                    {
                        if (exists.Count > 0)
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case FUNCTION.NOT:
                    {
                        // not() holds only when the argument yields no references. An argument
                        // yielding a false value still has one reference, so not(false())
                        // evaluates to an empty list.
                        if (exists.Count == 0)
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case FUNCTION.STRING:
                    {
                        // Uses the first reference's raw Value, with null mapped to empty, without
                        // converting it to text. An empty argument yields an empty string created
                        // with NewChild, unlike the NewSibling of the non-empty branch.
                        if (exists.Count > 0)
                        {
                            return AsList(reference.NewSibling(exists[0].Value == null ? String.Empty : exists[0].Value));
                        }
                        else
                        {
                            return AsList(reference.NewChild(String.Empty));
                        }
                    }
                case FUNCTION.NUMBER:
                    {
                        if (exists.Count > 0)
                        {
                            // Example: a first value of "12.5" gives 12.5 and "abc" gives NaN; an
                            // empty argument gives NaN through NewChild.
                            return AsList(reference.NewSibling(Number(exists[0])));
                        }
                        else
                        {
                            return AsList(reference.NewChild(double.NaN));
                        }
                    }
                case FUNCTION.COUNT:
                    {
                        // Always returns one reference holding the count as a double, so count()
                        // of an empty path gives 0 and the result list is never empty.
                        return AsList(reference.NewSibling(Convert.ToDouble(exists.Count)));
                    }
            }

            return AsList();
        }

        public FunctionExpression(FUNCTION function, Expression expression)
        {
            this.Function = function;
            this.Expression = expression;
        }

        /// <summary>
        /// Objects, arrays, null and empty text give NaN. Otherwise the value's text is parsed as a
        /// float under the invariant culture, so "1e3" gives 1000 and "1,5" gives NaN. Text equal
        /// to true or false in any case gives 1 or 0, which also covers bool values through
        /// ToString. Anything else gives NaN.
        /// </summary>
        public static double Number(JSONReference reference)
        {
            if (reference.Value is JSONObject || reference.Value is JSONArray)
            {
                return double.NaN;
            }

            var stringValue = reference.Value == null ? null : reference.Value.ToString();

            if (string.IsNullOrEmpty(stringValue))
            {
                return double.NaN;
            }

            if (double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberValue))
            {
                return numberValue;
            }

            if (stringValue.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return 1.0;
            }

            if (stringValue.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return 0.0;
            }

            return double.NaN;
        }
    }
}
