/*
 * Implements the "@" step, which rewrites the context value into objects of a fixed shape and
 * returns them as a single child reference. An object becomes an array with one key/value object
 * per member, in Keys order. Any other value becomes one object holding it under "value". When the
 * reference carries Indexes, each produced object also gets one field per index, named by
 * AddIndexInfo.
 */
using System;
using System.Collections.Generic;

namespace SYVAZO.JSON.xpath4json
{
    public class PivotPathExpression : PathExpression
    {
        // functions

        protected override IList<JSONReference> StepInto(JSONReference reference)
        {
            List<JSONReference> references = new List<JSONReference>();

            JSONObject value = reference.Value as JSONObject;

            if (value != null)
            {
                JSONArray list = new JSONArray();

                foreach (var key in value.Keys)
                {
                    JSONObject pivoted = new JSONObject();

                    // All entries pivoted from one object receive the same index fields, since
                    // they come from the context reference, not from the member.
                    if (reference.Indexes != null)
                    {
                        AddIndexInfo(pivoted, reference.Indexes);
                    }

                    // Example: {"a":1,"b":2} becomes
                    // [{"key":"a","value":1},{"key":"b","value":2}].
                    pivoted.Put("key", key);
                    pivoted.Add("value", value.Get(key));

                    list.Add(pivoted);
                }

                AddOrSkip(references, reference.NewChild(list));
            }
            else
            {
                if (reference.Indexes != null)
                {
                    JSONObject pivoted = new JSONObject();

                    AddIndexInfo(pivoted, reference.Indexes);

                    pivoted.Add("value", reference.Value);

                    AddOrSkip(references, reference.NewChild(pivoted));
                }
                else
                {
                    JSONObject pivoted = new JSONObject();
                    pivoted.Add("value", reference.Value);

                    AddOrSkip(references, reference.NewChild(pivoted));
                }
            }

            return references.AsReadOnly();
        }

        /// <summary>
        /// Labels run by character code from 'i', so positions 0 to 16 get i through y. Later
        /// positions get z1, z2 and so on; e.g. position 17 is labelled z1.
        /// </summary>
        private void AddIndexInfo(JSONObject pivoted, Int32[] indexes)
        {
            for (int i = 0; i < indexes.Length; i++)
            {
                string label = i < 17 ?
                    Convert.ToChar(105 + i).ToString() : // start at letter 'i'
                    "z" + (i - 16).ToString()
                    ;

                pivoted.Put(label, indexes[i]);
            }
        }

        // ctors

        public PivotPathExpression() : base("@")
        {
        }
    }
}
