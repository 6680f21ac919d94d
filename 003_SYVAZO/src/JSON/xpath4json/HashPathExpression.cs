/*
 * Implements the "#" step. The step keeps the context reference only when it carries Indexes that
 * match the list parsed at construction, and references without Indexes are dropped. The
 * constructor validates the indexer text and throws on bad input, so a constructed instance always
 * holds a non-null list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SYVAZO.JSON.xpath4json
{
    public class HashPathExpression : PathExpression
    {
        /// <summary>
        /// Assigned by the constructor with the parsed positive indexes, in the order written.
        /// </summary>
        public IList<Int32> Indexes = null;

        protected override IList<JSONReference> StepInto(JSONReference reference)
        {
            if (reference.Indexes != null)
            {
                if (reference.MatchIndexes(this.Indexes))
                {
                    return AddOrSkip(AsList(), reference);
                }
            }

            return AsList();
        }

        public HashPathExpression(string indexer) : base("#" + indexer)
        {
            // The pattern admits digit runs separated by commas, with optional whitespace around
            // each comma, e.g. "2, 5" gives [2, 5]. Signs and empty parts are rejected. Zero
            // passes the pattern, so it is rejected below, and a number too large for Int32 fails
            // TryParse and raises the same error.
            if (Regex.IsMatch(indexer, @"^\d+(\s*,\s*\d+)*$"))
            {
                List<int> indexes = new List<int>();

                foreach (var index in indexer.Split(','))
                {
                    int intValue = 0;

                    if (!Int32.TryParse(index.Trim(), out intValue) || intValue == 0)
                    {
                        throw new Exception("xpath4json: indexing operator (#) follow invalid index " + index + ", expected integer > 0.");
                    }

                    indexes.Add(intValue);
                }

                this.Indexes = indexes;
            }
            else
            {
                throw new Exception("xpath4json: indexing operator (#) was followed by " + indexer + ", expected comma-separated list of positive integers.");
            }
        }
    }
}
