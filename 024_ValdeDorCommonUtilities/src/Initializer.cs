/*
 * At Awake, creates one instance of each non-interface type in the loaded assemblies that
 * implements IInitialize, and holds them in a list. A second Initializer logs an error but still
 * creates its own set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
  [UsedImplicitly]
  public class Initializer : MonoBehaviour
  {
    private readonly List<object> _types = new List<object>();
    private static Initializer s_self;

    private void Awake()
    {
      if (s_self != null)
      {
        Debug.LogError("Encountered multiple instances of " + nameof(Initializer));
      }
      foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.GetTypes()).Where(x => typeof(IInitialize).IsAssignableFrom(x) && !x.IsInterface))
      {
        _types.Add(Activator.CreateInstance(type));
      }
      s_self = this;
    }
  }
}
