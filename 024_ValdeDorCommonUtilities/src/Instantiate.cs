using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
  /// <summary>
  /// Static convenience class for instantiating classes based on their types.
  /// </summary>
  public class Instantiate
  {
    /// <summary>
    /// Creates an instance of a type from a string name, using Activator.CreateInstance.
    /// </summary>
    public static T FromString<T>(string type) where T : class
    {
      Type createdType = GetTypeFromString(type);
      if (createdType != null)
      {
        return FromType<T>(createdType);
      }

      return null;
    }

    /// <summary>
    /// Creates an instance of a type from a string name, using Activator.CreateInstance.
    /// </summary>
    public static T FromString<T>(string type, params object[] args) where T : class
    {
      Type createdType = GetTypeFromString(type);
      if (createdType != null)
      {
        return FromType<T>(createdType, args);
      }

      return null;
    }

    /// <summary>
    /// Creates a new instance of a type, using Activator.CreateInstance.
    /// </summary>
    public static T FromType<T>(Type type) where T : class
    {
      // A type that is not assignable to T gives null here and a warning; a missing parameterless
      // constructor throws from Activator instead.
      T obj = Activator.CreateInstance(type) as T;
      if (obj != null)
      {
        return obj;
      }

      Debug.LogWarning($"Failed to instantiate type: {type}");
      return null;
    }

    /// <summary>
    /// Creates a new instance of a type, using Activator.CreateInstance.
    /// </summary>
    public static T FromType<T>(Type type, params object[] args) where T : class
    {
      // Constructor is chosen by the runtime types of args; no match throws rather than returning
      // null.
      T obj = Activator.CreateInstance(type, args) as T;
      if (obj != null)
      {
        return obj;
      }

      Debug.LogWarning($"Failed to instantiate type: {type}");
      return null;
    }

    /// <summary>
    /// Get the type of a class given the raw class name (without namespaces).
    /// </summary>
    /// <param name="typeName">Type name.</param>
    public static Type GetTypeFromString(string typeName)
    {
      // Fallback name for bare class names in the asset types namespace, e.g. "Foo" becomes
      // "ValdeDor.Common.Assets.Types.Foo".
      string assetTypesNamespace = "ValdeDor.Common.Assets.Types." + typeName;

      foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        // Exact name wins over the namespaced fallback within each assembly, and the first
        // assembly with any match is returned, so load order decides between duplicates.
        Type checkType = assembly.GetType(typeName) == null ? assembly.GetType(assetTypesNamespace) : assembly.GetType(typeName);
        if (checkType != null)
        {
          return checkType;
        }
      }

      // Null when no loaded assembly has the name, and the FromString overloads pass that on as
      // null.
      return null;
    }
  }
}
