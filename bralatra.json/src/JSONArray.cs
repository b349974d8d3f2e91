/*
 * Holds an ordered list of JSON values and renders it back to array text. The parser fills it
 * through Add as it reads elements, the mappings build and read it for arrays and enumerables, and
 * ToNative hands it to the default mapper as an object array.
 */
using System.Collections.Generic;
using System.Text;
using bralatra.json.mapping;

namespace bralatra.json
{
    public class JSONArray : JSONValue
    {
        private List<JSONValue> values = new List<JSONValue>();

        /// <summary>
        /// Enumerates a fresh array from List.ToArray, so adding or removing elements while
        /// iterating Children does not disturb the loop.
        /// </summary>
        public override IEnumerable<JSONValue> Children
        {
            get { return Values; }
        }

        /// <summary>
        /// True even for an empty array; it marks the type as a container, not that elements exist.
        /// </summary>
        public override bool HasChildren
        {
            get { return true; }
        }

        /// <summary>
        /// Uses the List indexer, so an index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override JSONValue this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        private JSONValue[] Values
        {
            get { return values.ToArray(); }
            set
            {
                values.Clear();
                values.AddRange(value);
            }
        }

        public JSONArray() : base(JSONValueType.ARRAY)
        {
        }

        /// <summary>
        /// The parameter shadows the field, hence this.values; both Add overloads return the array
        /// so calls can chain.
        /// </summary>
        public JSONArray Add(IEnumerable<JSONValue> values)
        {
            foreach (JSONValue value in values)
                this.values.Add(value);

            return this;
        }

        public JSONArray Add(JSONValue value)
        {
            values.Add(value);
            return this;
        }

        public JSONArray Remove(int index)
        {
            values.RemoveAt(index);
            return this;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append('[');

            // Writes the first element before the loop and a comma before each later one, so two
            // elements give [1,2] with no trailing comma, and an empty list gives [].
            var enumerator = values.GetEnumerator();

            if (enumerator.MoveNext())
            {
                while (true)
                {
                    sb.Append(enumerator.Current.ToString());
                    if (!enumerator.MoveNext())
                        break;
                    sb.Append(',');
                }
            }
            sb.Append(']');

            return sb.ToString();
        }

        public override object ToNative()
        {
            return JSONMapper.DefaultMapper.FromJson(this, typeof(object[]));
        }
    }
}
