/*
 * Typed trait value whose reads go through OnGet and writes through OnSet, with _value as the
 * backing field. OnValueChanged fires when a write changes the value. JSON conversion skips
 * Action-typed traits and merges DynamicEnum values into existing display names.
 */
using System;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common;

public abstract class Trait<T> : Trait, IValueWrapper<T> {
	public struct OnValueChangedStruct(T oldValue, T newValue) {
		public T OldValue = oldValue, NewValue = newValue;
	}

	protected T _value;
	public  Action<OnValueChangedStruct> OnValueChanged;

	protected abstract T    OnGet();
	protected abstract void OnSet(T value);

	public override string Label {
		get;
	}

	public override Type WrappedType => typeof(T);
	protected Trait(string label, T initialValue = default) {
		Label  = label;
		_value = initialValue;
	}
	/// <summary>
	/// If OnSet leaves _value untouched, the setter stores the value itself. The change event
	/// compares against the previous _value, not against OnGet.
	/// </summary>
	public T Value {
		get => OnGet();
		set {
			T oldValue = _value;
			OnSet(value);
			if(Equals(_value, oldValue))
			{
				_value = value;
			}

			if(!Equals(oldValue, value))
			{
				OnValueChanged?.Invoke(new OnValueChangedStruct(oldValue, value));
			}
		}
	}
	public override object ValueObject
	{
		get => Value;
		set => Value = (T)value;
	}

	public override string ToJson()
	{
		return typeof(T) != typeof(Action) ? Json.SerializeValue(Value) : null;
	}

	public override void FromJson(string json)
	{
		if(typeof(T) != typeof(Action))
		{
			if (typeof(T) == typeof(DynamicEnum))
			{
				DynamicEnum deserialized = Json.DeserializeValue<DynamicEnum>(json) ?? new();
				// When the current DynamicEnum already has display names, only CurrentIndex is
				// taken from the JSON.
				if (_value is DynamicEnum { DisplayNames: { Count: > 0 } } _value1)
				{
					_value1.CurrentIndex = deserialized.CurrentIndex;
					Value                = (T)(object)_value1;
				}
				else
				{
					deserialized.DisplayNames ??= [];
					Value                     =  (T)(object)deserialized;
				}
			}
			else
			{
				// A null deserialization result becomes default(T).
				Value = Json.DeserializeValue<T>(json) ?? default;
			}
		}
	}
}
