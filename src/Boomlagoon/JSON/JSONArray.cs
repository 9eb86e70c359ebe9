// Boomlagoon.JSON, the game's own changed copy: an ordered list of JSON values.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Boomlagoon.JSON {
    /// <summary>
    /// An ordered list of JSON values. It enumerates its values, supports collection
    /// initialisers (new JSONArray { 1.0, "a" }) and prints as JSON.
    /// </summary>
    public class JSONArray : IEnumerable<JSONValue> {
        private readonly List<JSONValue> values = new List<JSONValue>();

        /// <summary>An empty array.</summary>
        public JSONArray() {
        }

        /// <summary>A shallow copy of another array (the values themselves are shared).</summary>
        public JSONArray(JSONArray array) {
            if (array != null) {
                values.AddRange(array.values);
            }
        }

        /// <summary>Number of values.</summary>
        public int Length {
            get { return values.Count; }
        }

        /// <summary>The value at index; an index outside 0..Length-1 throws ArgumentOutOfRangeException.</summary>
        public JSONValue this[int index] {
            get { return values[index]; }
            set { values[index] = value; }
        }

        /// <summary>Appends a value (implicit conversions let strings, numbers, objects ... be added directly).</summary>
        public void Add(JSONValue value) {
            values.Add(value);
        }

        public IEnumerator<JSONValue> GetEnumerator() {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return values.GetEnumerator();
        }

        /// <summary>The compact JSON text.</summary>
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            Write(builder, -1);
            return builder.ToString();
        }

        internal void Write(StringBuilder builder, int indent) {
            if (values.Count == 0) {
                builder.Append("[]");
                return;
            }
            builder.Append('[');
            for (int i = 0; i < values.Count; i++) {
                if (i > 0) {
                    builder.Append(',');
                }
                if (indent >= 0) {
                    JSONObject.NewLine(builder, indent + 1);
                }
                JSONValue.Write(builder, values[i], indent >= 0 ? indent + 1 : -1);
            }
            if (indent >= 0) {
                JSONObject.NewLine(builder, indent);
            }
            builder.Append(']');
        }
    }
}
