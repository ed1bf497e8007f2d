// Stand-in for MiniScript (namespace Miniscript): its value types, kept for real (numbers, strings,
// lists and maps with value-equal keys and assignment overrides). See Interpreter.cs for the part that
// is not served.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Miniscript
{
    /// <summary>Base of every MiniScript value.</summary>
    public abstract class Value
    {
        public virtual double DoubleValue() => 0;
        public virtual int IntValue() => (int)DoubleValue();
        public virtual float FloatValue() => (float)DoubleValue();

        /// <summary>The value as MiniScript source would write it (strings quoted).</summary>
        public virtual string CodeForm() => ToString();
    }

    public class ValNumber : Value
    {
        public static readonly ValNumber zero = new ValNumber(0);
        public static readonly ValNumber one = new ValNumber(1);

        public double value;

        public ValNumber(double value) { this.value = value; }

        public static ValNumber Truth(bool truthValue) => truthValue ? one : zero;

        public override double DoubleValue() => value;


        public override string ToString()
        {
            if (value % 1.0 == 0.0 && Math.Abs(value) < 1e10)
                return value.ToString("0", CultureInfo.InvariantCulture);
            if (Math.Abs(value) > 1e10 || Math.Abs(value) < 1e-6)
                return value.ToString("E6", CultureInfo.InvariantCulture);
            return value.ToString("0.0#####", CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj) => obj is ValNumber other && other.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public class ValString : Value
    {
        public static readonly ValString empty = new ValString(string.Empty);

        public string value;

        public ValString(string value) { this.value = value ?? string.Empty; }

        public override double DoubleValue() =>
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;


        public override string ToString() => value;

        public override string CodeForm() => "\"" + value.Replace("\"", "\"\"") + "\"";

        public override bool Equals(object obj) => obj is ValString other && other.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public class ValList : Value
    {
        public List<Value> values;

        public ValList(List<Value> values = null) { this.values = values ?? new List<Value>(); }


        public override string ToString() => "[" + string.Join(", ", values.Select(CodeFormOf)) + "]";

        internal static string CodeFormOf(Value value) => value == null ? "null" : value.CodeForm();
    }

    public class ValMap : Value
    {
        /// <summary>
        /// Called before an element is assigned through <see cref="SetElem"/>; returning true means the
        /// override handled it and the map is left as it is.
        /// </summary>
        public delegate bool AssignOverrideFunc(Value key, Value value);

        public Dictionary<Value, Value> map = new Dictionary<Value, Value>();

        public AssignOverrideFunc assignOverride;

        public Value this[string identifier]
        {
            get => map[new ValString(identifier)];
            set => map[new ValString(identifier)] = value;
        }

        public bool ContainsKey(string identifier) => map.ContainsKey(new ValString(identifier));

        public bool ContainsKey(Value key) => key != null && map.ContainsKey(key);

        public bool TryGetValue(string identifier, out Value value) => map.TryGetValue(new ValString(identifier), out value);

        public void SetElem(Value index, Value value)
        {
            if (assignOverride == null || !assignOverride(index, value))
                map[index] = value;
        }


        public override string ToString() =>
            "{" + string.Join(", ", map.Select(pair => ValList.CodeFormOf(pair.Key) + ": " + ValList.CodeFormOf(pair.Value))) + "}";
    }

    public class MiniscriptException : Exception
    {
        /// <summary>
        /// This stub's exception carries only a message and no source location, so Description
        /// gives just "Error: " plus the message, unlike MiniScript, whose exception also appends
        /// the location when it has one.
        /// </summary>
        public MiniscriptException(string message) : base(message) { }

        /// <summary>The message as the interpreter reports it.</summary>
        public virtual string Description() => "Error: " + Message;
    }
}
