/*
 * Forwards StateData property-change notifications to inspector-assigned UnityEvents. A
 * CurrentState change passes on the new state. An IsPlayerPaused change passes on the flag and
 * then fires either the paused or the unpaused event. The component subscribes in Awake and
 * unsubscribes in OnDestroy.
 */
using System.ComponentModel;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities
{
  public class StateDataUnityEvents : MonoBehaviour
  {
    [SerializeField]
    UnityEvent<Constants.SystemState> systemStateChanged;
    [SerializeField]
    UnityEvent<bool> playerPauseChanged;
    [SerializeField]
    UnityEvent playerPaused;
    [SerializeField]
    UnityEvent playerUnpaused;

    void Awake()
    {
      Singleton<StateData>.Instance.PropertyChanged += InvokeEvent;
    }

    void OnDestroy()
    {
      Singleton<StateData>.Instance.PropertyChanged -= InvokeEvent;
    }

    /// <summary>
    /// Other property names are ignored. Values are read back from the singleton when each event
    /// fires.
    /// </summary>
    void InvokeEvent(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(StateData.CurrentState):
          systemStateChanged?.Invoke(Singleton<StateData>.Instance.CurrentState);
          break;
        case nameof(StateData.IsPlayerPaused):
          playerPauseChanged?.Invoke(Singleton<StateData>.Instance.IsPlayerPaused);
          // IsPlayerPaused notifies on every set, so these events can fire repeatedly for the same
          // value.
          if (Singleton<StateData>.Instance.IsPlayerPaused)
          {
            playerPaused?.Invoke();
          }
          else
          {
            playerUnpaused?.Invoke();
          }
          break;
      }
    }
  }
}
