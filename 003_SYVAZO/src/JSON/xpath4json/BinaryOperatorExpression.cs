/*
 * Evaluates a binary operator node of an xpath4json expression tree against one JSONReference.
 * Both operand subtrees are evaluated first against the same reference, and then the operator
 * decides the result. Logical and comparison operators return a one-element list holding a true
 * sibling when they hold, and the result of AsList() otherwise, so a non-empty result stands for
 * true. Comparisons hold if any left value and any right value satisfy the pair comparer.
 * Arithmetic uses only the first value of each side, converted to double. ToString renders the
 * node in parenthesised infix form using the _map spellings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYVAZO.JSON.xpath4json
{
    public class BinaryOperatorExpression : Expression
    {
        public enum OPERATOR
        {
            AND,
            OR,
            EQUAL,
            NOT_EQUAL,
            GT,
            GTE,
            LT,
            LTE,
            ADD,
            SUBTRACT,
            MULTIPLY,
            DIVIDE,
            MODULO
        }

        public OPERATOR Operator { get; set; }

        public Expression Left { get; set; }

        public Expression Right { get; set; }

        /// <summary>
        /// Operator spellings used only by ToString; every OPERATOR member has an entry, so the
        /// lookup there cannot miss for a defined enum value.
        /// </summary>
        private static readonly Dictionary<OPERATOR, String> _map = new Dictionary<OPERATOR, String>()
        {
            {OPERATOR.OR, "or"},
            {OPERATOR.AND, "and"},
            {OPERATOR.EQUAL, "="},
            {OPERATOR.NOT_EQUAL, "!="},
            {OPERATOR.GT, ">"},
            {OPERATOR.GTE, ">="},
            {OPERATOR.LT, "<"},
            {OPERATOR.LTE, "<="},
            {OPERATOR.ADD, "+"},
            {OPERATOR.SUBTRACT, "-"},
            {OPERATOR.MULTIPLY, "*"},
            {OPERATOR.DIVIDE, "div"},
            {OPERATOR.MODULO, "mod"}
        };

        public override string ToString()
        {
            // Example: an EQUAL node with StringExpression 'x' on both sides prints as ('x' =
            // 'x').
            return String.Format("({0} {1} {2})", this.Left.ToString(), _map[this.Operator], this.Right.ToString());
        }

        public override IList<JSONReference> Evaluate(JSONReference reference)
        {
            // True when at least one pair drawn from the two operand lists satisfies the
            // predicate. An empty list on either side makes it false, so a comparison against a
            // path that matches nothing never holds. NOT_EQUAL can hold together with EQUAL when a
            // side has several values.
            Func<IEnumerable<JSONReference>, IEnumerable<JSONReference>, Func<object, object, bool>, bool> CrossCompare = (left, right, predicate) =>
            {
                return
                    left.Any(l =>
                        right.Any(r =>
                            predicate(l.Value, r.Value)));
            };

            // Both sides are always evaluated, even for AND and OR, so there is no short-circuit
            // and an exception from either operand propagates.
            var lhs = this.Left.Evaluate(reference);
            var rhs = this.Right.Evaluate(reference);

            switch (this.Operator)
            {
                // AND and OR look only at whether each side produced any reference, not at the
                // values. A side that yields a false sibling, as false() does, still counts as
                // true here.
                case OPERATOR.AND:
                    {
                        if (lhs.Count > 0 && rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.OR:
                    {
                        if (lhs.Count > 0 || rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.EQUAL:
                    {
                        if (CrossCompare(lhs, rhs, this.EqualComparer))
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.NOT_EQUAL:
                    {
                        if (CrossCompare(lhs, rhs, (l, r) => !this.EqualComparer(l, r)))
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.GT:
                    {
                        if (CrossCompare(lhs, rhs, this.GreaterThanComparer))
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.GTE:
                    {
                        // GTE combines greater-than and equality on the same pair, so each pair
                        // goes through the numeric or text branch of both comparers.
                        if (CrossCompare(lhs, rhs, (l, r) => this.GreaterThanComparer(l, r) || this.EqualComparer(l, r)))
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.LT:
                    {
                        // LT swaps the arguments of GreaterThanComparer rather than using a
                        // separate comparer; LTE adds the equality test in the same way.
                        if (CrossCompare(lhs, rhs, (l, r) => this.GreaterThanComparer(r, l)))
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                case OPERATOR.LTE:
                    {
                        if (CrossCompare(lhs, rhs, (l, r) => this.GreaterThanComparer(r, l) || this.EqualComparer(l, r)))
                        {
                            return AsList(reference.NewSibling(true));
                        }
                    }
                    break;
                // Arithmetic uses lhs[0] and rhs[0] only, and extra values are ignored. An empty
                // side gives an empty result rather than NaN. Example: 7 mod 3 gives 1, and 1 div
                // 0 gives positive infinity because double division does not throw.
                case OPERATOR.ADD:
                    {
                        if (lhs.Count > 0 && rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(ToDouble(lhs[0]) + ToDouble(rhs[0])));
                        }
                    }
                    break;
                case OPERATOR.SUBTRACT:
                    {
                        if (lhs.Count > 0 && rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(ToDouble(lhs[0]) - ToDouble(rhs[0])));
                        }
                    }
                    break;
                case OPERATOR.MULTIPLY:
                    {
                        if (lhs.Count > 0 && rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(ToDouble(lhs[0]) * ToDouble(rhs[0])));
                        }
                    }
                    break;
                case OPERATOR.DIVIDE:
                    {
                        if (lhs.Count > 0 && rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(ToDouble(lhs[0]) / ToDouble(rhs[0])));
                        }
                    }
                    break;
                case OPERATOR.MODULO:
                    {
                        if (lhs.Count > 0 && rhs.Count > 0)
                        {
                            return AsList(reference.NewSibling(ToDouble(lhs[0]) % ToDouble(rhs[0])));
                        }
                    }
                    break;
            }

            return AsList();
        }

        public BinaryOperatorExpression(OPERATOR binaryOperator, Expression left, Expression right)
        {
            this.Operator = binaryOperator;
            this.Left = left;
            this.Right = right;
        }

        private double ToDouble(JSONReference reference)
        {
            try
            {
                return Convert.ToDouble(reference.Value);
            }
            catch
            {
                // no-op
            }

            throw new Exception(String.Format("xpath4json: arithmetic operation not defined for value=`{0}`", reference.Value == null ? "" : reference.Value));
        }

        /// <summary>
        /// Two nulls are equal, and a null with anything else is not. When both values are double,
        /// int, float or long they compare numerically, so 2 equals 2.0. Every other pairing
        /// compares lowercased ToString text, so "ABC" equals "abc" and a bool true equals the
        /// string "true".
        /// </summary>
        private bool EqualComparer(object left, object right)
        {
            if (left == null || right == null)
            {
                return (left == right);
            }

            if (left is Double || left is int || left is float || left is long)
            {
                if (right is Double || right is int || right is float || right is long)
                {
                    return (Convert.ToDouble(left) == Convert.ToDouble(right));
                }
            }

            return left.ToString().ToLower() == right.ToString().ToLower();
        }

        /// <summary>
        /// Null sorts below everything: a null left is never greater, and any non-null left is
        /// greater than a null right. Numeric pairs compare as doubles. Other pairs compare
        /// lowercased text with String.Compare under the current culture, so "b" &gt; "A" holds.
        /// </summary>
        private bool GreaterThanComparer(object left, object right)
        {
            if (left == null)
            {
                return false;
            }
            else if (right == null)
            {
                return true;
            }

            if (left is Double || left is int || left is float || left is long)
            {
                if (right is Double || right is int || right is float || right is long)
                {
                    return (Convert.ToDouble(left) > Convert.ToDouble(right));
                }
            }

            return String.Compare(left.ToString().ToLower(), right.ToString().ToLower()) > 0;
        }
    }
}
