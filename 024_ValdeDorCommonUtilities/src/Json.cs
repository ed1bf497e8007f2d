using Newtonsoft.Json;

namespace ValdeDor.Common.Utilities
{
  /// <summary>
  /// Wrapper for making custom JSON serialization more intuitive.
  /// </summary>
  public static class Json
  {
    /// <summary>
    /// Serializes data into JSON text using a public method.
    /// </summary>
    /// <typeparam name="T">Data type.</typeparam>
    /// <param name="data">Data to serialize.</param>
    /// <returns>JSON text representation of the given data.</returns>
    public static string Serialize<T>(this T data) where T : class
    {
      // Loops are skipped rather than throwing, so a self-referencing object serializes with the
      // repeated member left out.
      JsonSerializerSettings jsonSettings = new JsonSerializerSettings
      {
        Formatting = Formatting.Indented,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
      };

      return JsonConvert.SerializeObject(value: data, settings: jsonSettings);
    }

    /// <summary>
    /// Serializes data into JSON text using a public method and custom settings object.
    /// </summary>
    /// <typeparam name="T">Data type.</typeparam>
    /// <param name="data">Data to serialize.</param>
    /// <param name="settings">Serialization settings.</param>
    /// <returns>JSON text representation of the given data.</returns>
    public static string Serialize<T>(T data, JsonSerializerSettings settings) where T : class
    {
      return JsonConvert.SerializeObject(value: data, settings: settings);
    }

    /// <summary>
    /// Deserializes JSON text into an object.
    /// </summary>
    /// <typeparam name="T">Data type.</typeparam>
    /// <param name="json">JSON text.</param>
    /// <returns>Deserialized object.</returns>
    public static T Deserialize<T>(this string json) where T : class
    {
      // Null or empty text gives null instead of letting the parser run on it.
      if (string.IsNullOrEmpty(value: json))
      {
        return null;
      }

      return JsonConvert.DeserializeObject<T>(value: json);
    }

    /// <summary>
    /// Serializes a primitive, struct, or value type into a JSON text.
    /// </summary>
    /// <typeparam name="T">Data type.</typeparam>
    /// <param name="value">Data to serialize.</param>
    /// <returns>JSON text representation of the given data.</returns>
    public static string SerializeValue<T>(T value)
    {
      JsonSerializerSettings jsonSettings = new JsonSerializerSettings
      {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
      };

      // Values are wrapped so a bare primitive becomes an object with a Value field, e.g. 5
      // becomes {"Value":5}.
      var valueWrapper = new ValueWrapper<T>(value);
      return JsonConvert.SerializeObject(value: valueWrapper, settings: jsonSettings);
    }

    /// <summary>
    /// Deserializes a primitive, struct, or value type from a JSON text.
    /// </summary>
    /// <typeparam name="T">Data type.</typeparam>
    /// <param name="json">JSON text.</param>
    /// <returns>Deserialized object.</returns>
    public static T DeserializeValue<T>(string json)
    {
      // Empty input yields default(T), e.g. 0 for int, without parsing.
      if (string.IsNullOrEmpty(value: json))
      {
        return default(T);
      }

      // The text must have the wrapper shape that SerializeValue writes; a bare value such as "5"
      // will not parse into the wrapper.
      ValueWrapper<T> valueWrapper = Deserialize<ValueWrapper<T>>(json);
      // Text "null" deserializes to a null wrapper and makes this line throw.
      return valueWrapper.Value;
    }

    /// <summary>
    /// Wrapper class for value types.
    /// </summary>
    /// <typeparam name="T">Type to store.</typeparam>
    private class ValueWrapper<T>
    {
      public T Value;

      /// <summary>
      /// Paramaterless constructor for serializing.
      /// </summary>
      public ValueWrapper()
      {
      }

      public ValueWrapper(T value)
      {
        Value = value;
      }
    }
  }
}
