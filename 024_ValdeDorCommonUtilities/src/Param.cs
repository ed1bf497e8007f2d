/*
 * Named, labelled value holders that can be read and written both typed and untyped and stored as
 * JSON. The abstract Param lets callers handle any parameter through object values and strings.
 * Param<T> stores the value, raises OnValueChanged on real changes, and can clone itself with a
 * default value.
 */
using System;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities
{
    public abstract class Param : IValueWrapper, ILabel
    {
        public abstract string Label { get; }
        public abstract string Tooltip { get; protected set; }
        public virtual bool IsVisible { get; set; } = true;
        public abstract Type WrappedType { get; }
        public abstract object ValueObject { get; set; }

        public abstract string ToJson();
        public abstract void FromJson(string json);
        public abstract Param CloneWithDefaultValue();
    }

    public class Param<T> : Param,
        IValueWrapper<T>,
        IHaveFormerLabels
    {
        /// <summary>
        /// Receives the new value first and the old value second, only when they differ.
        /// </summary>
        public Action<(T value, T previous)> OnValueChanged;

        public override string Label { get; }

        public IReadOnlyList<string> FormerLabels => _formerLabels;

        public override string Tooltip { get; protected set; }

        protected T _value;

        readonly string[] _formerLabels = Array.Empty<string>();

        public Param()
        {
            Label = string.Empty;
        }

        public Param(string displayName)
        {
            Label = displayName;
        }

        public Param(string displayName, T initialValue) : this(displayName)
        {
            _value = initialValue;
        }

        public Param(string displayName, T initialValue, params string[] formerLabels) : this(displayName, initialValue)
        {
            // The array is copied, so later changes to the caller's array do not alter
            // FormerLabels; null becomes an empty array.
            _formerLabels = formerLabels == null ? Array.Empty<string>() : (string[])formerLabels.Clone();
        }

        public Param(string displayName, T initialValue, string tooltip) : this(displayName, initialValue)
        {
            Tooltip = tooltip;
        }

        public override Type WrappedType => typeof(T);

        public virtual T Value
        {
            get => _value;
            set
            {
                // The previous value is taken before assignment so the event can report both
                // values.
                var previous = _value;
                _value = value;
                // object.Equals is used, so two nulls or equal boxed values raise no event.
                if (!Equals(previous, value))
                {
                    OnValueChanged?.Invoke((_value, previous));
                }
            }
        }

        public override object ValueObject
        {
            get => Value;
            // The cast fails for a value of another type, so untyped writers must pass a T.
            set => Value = (T)value;
        }

        public override string ToJson()
        {
            // Action values are not serialized; ToJson gives null for them, and FromJson leaves
            // the value as it is.
            if (typeof(T) != typeof(Action))
            {
                return Json.SerializeValue(Value);
            }
            else
            {
                return null;
            }
        }

        public override void FromJson(string json)
        {
            if (typeof(T) != typeof(Action))
            {
                Value = Json.DeserializeValue<T>(json);
            }
        }

        public override Param CloneWithDefaultValue()
        {
            // Keeps the label, former labels and visibility; the tooltip and OnValueChanged
            // subscribers are not carried over.
            return new Param<T>(Label, default, _formerLabels)
            {
                IsVisible = IsVisible
            };
        }
    }
}
