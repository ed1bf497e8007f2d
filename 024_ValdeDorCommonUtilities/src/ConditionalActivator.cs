/*
 * Sets a list of GameObjects active or inactive once, at Awake, from conditions read off the
 * StateData singleton: whether an XR display is running and whether this instance is host. All
 * listed conditions must pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
  public class ConditionalActivator : MonoBehaviour
  {
    [Header("This script's Awake will be called before other scripts' Awake.")]
    [Header("See Edit > ProjectSettings > Script Execution Order to verify script order.")]
    
    
    [Header("An 'and' list of conditions.")]
    [SerializeField]
    List<Condition> necessaryConditions = new List<Condition>();
    
    [Header("Sets activate states to the result of the conditions.")]
    [SerializeField]
    List<GameObject> gameObjects = new List<GameObject>();
    
    enum Condition
    {
      XR,
      NonXR,
      Host,
      NonHost
    }
    
    void Awake()
    {
      // Exists stops at the first failing condition. An empty condition list yields true, so every
      // listed object is enabled.
      bool active = !necessaryConditions.Exists(x => !Succeeds(x));
      foreach (var go in gameObjects)
      {
        // Unity's bool conversion skips unassigned or destroyed entries.
        if (go)
        {
          go.SetActive(active);
        }
      }
    }

    bool Succeeds(Condition condition)
    {
      return condition switch
      {
        Condition.XR => Singleton<StateData>.Instance.IsInXR,
        Condition.NonXR => !Singleton<StateData>.Instance.IsInXR,
        Condition.Host => Singleton<StateData>.Instance.IsHost,
        Condition.NonHost => !Singleton<StateData>.Instance.IsHost,
        _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, $"The condition {condition} does not have a switch case to detect if it succeeds.")
      };
    }
  }
}
