// Boomlagoon.JSON, the game's own changed copy: one JSON value with the casts and conversions the game code uses.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Boomlagoon.JSON {
    /// <summary>
    /// One JSON value: a string, number, object, array, boolean or null.
    /// Explicit casts read it as a C# type: an absent value (a null reference, as the JSONObject
    /// indexer gives for a missing key) or a JSON null reads as null, 0, false or Vector2.zero;
    /// a value of a type that cannot be read as the target throws InvalidCastException.
    /// Implicit conversions build values from strings, numbers, booleans, objects, arrays,
    /// Vector2 (written as the array [x, y]) and enums (written as the member name).
    /// </summary>
    public class JSONValue {
        /// <summary>Kind of value held.</summary>
        public JSONValueType Type { get; set; }

        /// <summary>The text of a String value; null for any other type.</summary>
        public string Str { get; set; }

        /// <summary>The number of a Number value; 0 for any other type.</summary>
        public double Number { get; set; }

        /// <summary>The object of an Object value; null for any other type.</summary>
        public JSONObject Obj { get; set; }

        /// <summary>The array of an Array value; null for any other type.</summary>
        public JSONArray Array { get; set; }

        /// <summary>The flag of a Boolean value; false for any other type.</summary>
        public bool Boolean { get; set; }

        /// <summary>An empty value of the given type (a Null value for JSONValueType.Null).</summary>
        public JSONValue(JSONValueType type) {
            Type = type;
            switch (type) {
                case JSONValueType.String:
                    Str = string.Empty;
                    break;
                case JSONValueType.Object:
                    Obj = new JSONObject();
                    break;
                case JSONValueType.Array:
                    Array = new JSONArray();
                    break;
            }
        }

        /// <summary>A String value; a null string gives a Null value.</summary>
        public JSONValue(string str) {
            if (str == null) {
                Type = JSONValueType.Null;
            } else {
                Type = JSONValueType.String;
                Str = str;
            }
        }

        /// <summary>A Number value.</summary>
        public JSONValue(double number) {
            Type = JSONValueType.Number;
            Number = number;
        }

        /// <summary>A Number value.</summary>
        public JSONValue(int number) : this((double)number) {
        }

        /// <summary>A Number value.</summary>
        public JSONValue(long number) : this((double)number) {
        }

        /// <summary>A Boolean value.</summary>
        public JSONValue(bool boolean) {
            Type = JSONValueType.Boolean;
            Boolean = boolean;
        }

        /// <summary>An Object value; a null object gives a Null value.</summary>
        public JSONValue(JSONObject obj) {
            if (obj == null) {
                Type = JSONValueType.Null;
            } else {
                Type = JSONValueType.Object;
                Obj = obj;
            }
        }

        /// <summary>An Array value; a null array gives a Null value.</summary>
        public JSONValue(JSONArray array) {
            if (array == null) {
                Type = JSONValueType.Null;
            } else {
                Type = JSONValueType.Array;
                Array = array;
            }
        }

        /// <summary>The compact JSON text of this value (strings are quoted).</summary>
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            Write(builder, -1);
            return builder.ToString();
        }

        #region Writing

        /// <summary>
        /// Appends the JSON text; indent -1 writes everything on one line, 0 or more writes one
        /// member or element per line, nested levels indented by one tab more than indent.
        /// </summary>
        internal void Write(StringBuilder builder, int indent) {
            switch (Type) {
                case JSONValueType.String:
                    WriteString(builder, Str);
                    break;
                case JSONValueType.Number:
                    WriteNumber(builder, Number);
                    break;
                case JSONValueType.Object:
                    Obj.Write(builder, indent);
                    break;
                case JSONValueType.Array:
                    Array.Write(builder, indent);
                    break;
                case JSONValueType.Boolean:
                    builder.Append(Boolean ? "true" : "false");
                    break;
                default:
                    builder.Append("null");
                    break;
            }
        }

        internal static void Write(StringBuilder builder, JSONValue value, int indent) {
            if (value == null) {
                builder.Append("null");
            } else {
                value.Write(builder, indent);
            }
        }

        internal static void WriteString(StringBuilder builder, string str) {
            if (str == null) {
                builder.Append("null");
                return;
            }
            builder.Append('"');
            for (int i = 0; i < str.Length; i++) {
                char c = str[i];
                switch (c) {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\f':
                        builder.Append("\\f");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (c < ' ' || c == '\u2028' || c == '\u2029') {
                            builder.Append("\\u");
                            builder.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        } else {
                            builder.Append(c);
                        }
                        break;
                }
            }
            builder.Append('"');
        }

        /// <summary>
        /// Round-trip text in the invariant culture. NaN and the infinities have no JSON number
        /// form, so they are written as the strings "NaN", "Infinity" and "-Infinity", which the
        /// number casts read back.
        /// </summary>
        internal static void WriteNumber(StringBuilder builder, double number) {
            if (double.IsNaN(number) || double.IsInfinity(number)) {
                WriteString(builder, number.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            builder.Append(number.ToString("R", CultureInfo.InvariantCulture));
        }

        #endregion

        #region Reading helpers

        private static InvalidCastException CastError(JSONValue value, string target) {
            return new InvalidCastException(string.Format("Cannot read a JSON {0} value as {1}: {2}", value.Type, target, value));
        }

        private static bool IsAbsent(JSONValue value) {
            return value == null || value.Type == JSONValueType.Null;
        }

        /// <summary>
        /// The number a value stands for: a Number, or a String holding a number in the invariant
        /// culture. Absent and null values read as 0.
        /// </summary>
        private static double ToDouble(JSONValue value, string target) {
            if (IsAbsent(value)) {
                return 0.0;
            }
            if (value.Type == JSONValueType.Number) {
                return value.Number;
            }
            if (value.Type == JSONValueType.String && value.Str != null) {
                double parsed;
                if (double.TryParse(value.Str.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) {
                    return parsed;
                }
            }
            throw CastError(value, target);
        }

        #endregion

        #region Explicit casts from JSONValue

        /// <summary>
        /// A String gives its text, a Number its invariant round-trip text, a Boolean "true" or
        /// "false"; absent and null give null. Objects and arrays throw (use ToString for their
        /// JSON text).
        /// </summary>
        public static explicit operator string(JSONValue value) {
            if (IsAbsent(value)) {
                return null;
            }
            switch (value.Type) {
                case JSONValueType.String:
                    return value.Str;
                case JSONValueType.Number:
                    return value.Number.ToString("R", CultureInfo.InvariantCulture);
                case JSONValueType.Boolean:
                    return value.Boolean ? "true" : "false";
                default:
                    throw CastError(value, "string");
            }
        }

        /// <summary>
        /// A Boolean gives its flag, a Number is true when not 0, a String must read "true" or
        /// "false" (any case); absent and null give false.
        /// </summary>
        public static explicit operator bool(JSONValue value) {
            if (IsAbsent(value)) {
                return false;
            }
            switch (value.Type) {
                case JSONValueType.Boolean:
                    return value.Boolean;
                case JSONValueType.Number:
                    return value.Number != 0.0;
                case JSONValueType.String:
                    bool parsed;
                    if (value.Str != null && bool.TryParse(value.Str.Trim(), out parsed)) {
                        return parsed;
                    }
                    break;
            }
            throw CastError(value, "bool");
        }

        /// <summary>The number truncated toward zero, as a C# cast from double does.</summary>
        public static explicit operator int(JSONValue value) {
            return (int)ToDouble(value, "int");
        }

        /// <summary>The number truncated toward zero, as a C# cast from double does.</summary>
        public static explicit operator uint(JSONValue value) {
            return (uint)ToDouble(value, "uint");
        }

        /// <summary>The number truncated toward zero, as a C# cast from double does.</summary>
        public static explicit operator long(JSONValue value) {
            return (long)ToDouble(value, "long");
        }

        /// <summary>The number truncated toward zero, as a C# cast from double does.</summary>
        public static explicit operator ulong(JSONValue value) {
            return (ulong)ToDouble(value, "ulong");
        }

        /// <summary>The number truncated toward zero, as a C# cast from double does.</summary>
        public static explicit operator byte(JSONValue value) {
            return (byte)ToDouble(value, "byte");
        }

        /// <summary>The number rounded to the nearest float.</summary>
        public static explicit operator float(JSONValue value) {
            return (float)ToDouble(value, "float");
        }

        /// <summary>The number.</summary>
        public static explicit operator double(JSONValue value) {
            return ToDouble(value, "double");
        }

        /// <summary>The object of an Object value; absent and null give null.</summary>
        public static explicit operator JSONObject(JSONValue value) {
            if (IsAbsent(value)) {
                return null;
            }
            if (value.Type == JSONValueType.Object) {
                return value.Obj;
            }
            throw CastError(value, "JSONObject");
        }

        /// <summary>The array of an Array value; absent and null give null.</summary>
        public static explicit operator JSONArray(JSONValue value) {
            if (IsAbsent(value)) {
                return null;
            }
            if (value.Type == JSONValueType.Array) {
                return value.Array;
            }
            throw CastError(value, "JSONArray");
        }

        /// <summary>
        /// Reads the array [x, y] (the form the Vector2 conversion writes), the object
        /// {"x": x, "y": y}, or a String holding "[x,y]", "x,y" or "x y"; absent and null give
        /// Vector2.zero.
        /// </summary>
        public static explicit operator Vector2(JSONValue value) {
            if (IsAbsent(value)) {
                return Vector2.zero;
            }
            switch (value.Type) {
                case JSONValueType.Array:
                    if (value.Array.Length >= 2) {
                        return new Vector2((float)value.Array[0], (float)value.Array[1]);
                    }
                    break;
                case JSONValueType.Object:
                    if (value.Obj.ContainsKey("x") && value.Obj.ContainsKey("y")) {
                        return new Vector2((float)value.Obj["x"], (float)value.Obj["y"]);
                    }
                    break;
                case JSONValueType.String:
                    if (value.Str == null) {
                        break;
                    }
                    string text = value.Str.Trim();
                    if (text.StartsWith("[") && text.EndsWith("]")) {
                        text = text.Substring(1, text.Length - 2);
                    }
                    string[] parts = text.Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    float x;
                    float y;
                    if (parts.Length == 2
                        && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) {
                        return new Vector2(x, y);
                    }
                    break;
            }
            throw CastError(value, "Vector2");
        }

        #endregion

        #region Implicit conversions to JSONValue

        /// <summary>A String value; a null string gives a Null value.</summary>
        public static implicit operator JSONValue(string str) {
            return new JSONValue(str);
        }

        /// <summary>A Number value.</summary>
        public static implicit operator JSONValue(double number) {
            return new JSONValue(number);
        }

        /// <summary>A Number value.</summary>
        public static implicit operator JSONValue(int number) {
            return new JSONValue(number);
        }

        /// <summary>A Number value.</summary>
        public static implicit operator JSONValue(long number) {
            return new JSONValue(number);
        }

        /// <summary>A Boolean value.</summary>
        public static implicit operator JSONValue(bool boolean) {
            return new JSONValue(boolean);
        }

        /// <summary>An Object value; a null object gives a Null value.</summary>
        public static implicit operator JSONValue(JSONObject obj) {
            return new JSONValue(obj);
        }

        /// <summary>An Array value; a null array gives a Null value.</summary>
        public static implicit operator JSONValue(JSONArray array) {
            return new JSONValue(array);
        }

        /// <summary>The array [x, y], which the Vector2 cast and JsonUtils.JsonToTile read back.</summary>
        public static implicit operator JSONValue(Vector2 vector) {
            JSONArray array = new JSONArray();
            array.Add((double)vector.x);
            array.Add((double)vector.y);
            return new JSONValue(array);
        }

        /// <summary>
        /// A String value holding the member name (what JSONObject.GetEnum reads back); a value
        /// with no member name is written as its number text. A null reference gives a Null value.
        /// </summary>
        public static implicit operator JSONValue(Enum value) {
            if (value == null) {
                return new JSONValue(JSONValueType.Null);
            }
            return new JSONValue(value.ToString());
        }

        #endregion
    }
}
