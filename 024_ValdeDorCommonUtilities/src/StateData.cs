/*
 * Global application state held as a singleton: system state, version, host and pause flags,
 * play-mode and frozen flags, and an advanced-mode flag persisted in PlayerPrefs. Changes raise
 * INotifyPropertyChanged with the property name, and there are separate events for play-mode and
 * advanced-mode changes. PlayModeActive drives BehaviorsFrozen to its opposite, and entering the
 * Player state turns play mode on. IsInXR queries XR display subsystems each time it is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ValdeDor.Common.Utilities.ExtensionMethods;
using UnityEngine;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR;

namespace ValdeDor.Common.Utilities
{
  public class StateData : Singleton<StateData>, INotifyPropertyChanged, IInitialize
  {
    public enum AssetModeType
    {
      Debug,
      Release,
      Addressables
    }

    public enum AssetSourceType
    {
      Local,
      Remote,
      Head,
      Package
    }

    private Constants.SystemVersion _currentVersion = Constants.SystemVersion.Lite;
    public AssetModeType AssetMode;
    public AssetSourceType AssetSource;

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<bool> OnPlayModeChanged;
    public event EventHandler<bool> OnAdvancedModeChanged;

    public const string AdvancedModePlayerPrefsKey = "AdvancedMode";

    private float _timeStart;
    private float _timeElapsed;
    private Constants.SystemState _currentState;
    private bool isHost = true;
    private bool isPlayerPaused;
    private bool _behaviorsFrozen = true;
    private bool _playModeActive;
    private bool _playModeTransitioning;
    private bool _playModeRestorationPending;
    /// <summary>
    /// Read from PlayerPrefs once, when the instance is constructed.
    /// </summary>
    private bool _advancedModeEnabled = LoadAdvancedModeEnabled();

    public Constants.SystemState CurrentState
    {
      get => _currentState;
      set
      {
        // BehaviorsFrozen is cleared explicitly because the PlayModeActive setter returns early
        // when play mode is already active, which would leave a separately set frozen flag in
        // place. Leaving Player changes neither flag.
        if (value == Constants.SystemState.Player)
        {
          BehaviorsFrozen = false;
          PlayModeActive = true;
        }
        // The start time resets only on the transition into Player; setting Player again keeps it.
        if (value == Constants.SystemState.Player && _currentState != Constants.SystemState.Player)
        {
          _timeStart = Time.time;
        } 
        // The BehaviorsFrozen and PlayModeActive notifications above fire before this CurrentState
        // notification.
        SetField(ref _currentState, value);
      }
    }

    public Constants.SystemVersion CurrentVersion
    {
      get => _currentVersion;
      set => SetField(ref _currentVersion, value);
    }

    /// <summary>
    /// True when the normal Player play-mode surface is visible. This mirror
    /// tracks BehaviorsFrozen but remains available while advanced behavior
    /// work is allowed to be paused, such as while standard tools are active.
    /// </summary>
    public bool PlayModeActive
    {
      get => _playModeActive;
      set
      {
        if (value == _playModeActive)
          return;
        _playModeActive = value;
        // The BehaviorsFrozen notification fires before the PlayModeActive notification and
        // OnPlayModeChanged.
        BehaviorsFrozen = !value;
        OnPropertyChanged(nameof(PlayModeActive));
        OnPlayModeChanged?.InvokeSafely(this, value);
      }
    }

    public bool PlayModeTransitioning
    {
      get => _playModeTransitioning;
      set => SetField(ref _playModeTransitioning, value);
    }

    /// <summary>
    /// True while Play Mode is inactive because normal menu flow owns viewing.
    /// This does not imply a tool was recording, tracking, or otherwise active.
    /// </summary>
    public bool PlayModeRestorationPending
    {
      get => _playModeRestorationPending;
      set => SetField(ref _playModeRestorationPending, value);
    }

    public bool IsInXR
    {
      get
      {
        // A new list is filled on every read, and the result is true if any display subsystem is
        // running.
        List<XRDisplaySubsystem> displaySubsystems = new List<XRDisplaySubsystem>();
        SubsystemManager.GetSubsystems(displaySubsystems);
        bool running = displaySubsystems.Any(x => x.running);
        return running;
      }
    }

    /// <summary>
    /// For example, entering Player at 10s and reading at 25s, with _timeElapsed 0, gives 15.
    /// </summary>
    public float WorldTime => _timeElapsed + Time.time - _timeStart;

    public bool IsHost
    {
      // Unlike the SetField properties, IsHost and IsPlayerPaused notify even when the value is
      // unchanged.
      set
      {
        isHost = value;
        OnPropertyChanged();
      }
      get => isHost;
    }

    /// <summary>
    /// Compatibility property for presentation state. It does not affect
    /// BehaviorsFrozen or any advanced-mode gate.
    /// </summary>
    public bool IsPlayerPaused
    {
      set
      {
        isPlayerPaused = value;
        OnPropertyChanged();
      }
      get => isPlayerPaused;
    }

    /// <summary>
    /// Freezes Host-dependent advanced behavior while standard-mode controls,
    /// menu presentation, or other full-sandbox interruptions are active.
    /// </summary>
    public bool BehaviorsFrozen
    {
      get => _behaviorsFrozen;
      set
      {
        if (value == _behaviorsFrozen)
          return;
        _behaviorsFrozen = value;
        OnPropertyChanged();
      }
    }

    public bool AdvancedModeEnabled
    {
      get => _advancedModeEnabled;
      set
      {
        if (value == _advancedModeEnabled)
          return;
        _advancedModeEnabled = value;
        // Enabled is stored as 1 and disabled as a missing key; Save writes immediately.
        if (value)
          PlayerPrefs.SetInt(AdvancedModePlayerPrefsKey, 1);
        else
          PlayerPrefs.DeleteKey(AdvancedModePlayerPrefsKey);
        PlayerPrefs.Save();
        OnPropertyChanged();
        OnAdvancedModeChanged?.InvokeSafely(this, value);
      }
    }

    /// <summary>
    /// CallerMemberName supplies the setter's property name when the caller passes none.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      // An equal value raises no event and returns false.
      if (EqualityComparer<T>.Default.Equals(field, value)) return false;
      field = value;
      OnPropertyChanged(propertyName);
      return true;
    }

    private static bool LoadAdvancedModeEnabled()
    {
      // Any stored value other than 1 counts as disabled and is deleted, so the key only ever
      // holds 1.
      bool enabled = PlayerPrefs.GetInt(AdvancedModePlayerPrefsKey, 0) == 1;
      if (!enabled && PlayerPrefs.HasKey(AdvancedModePlayerPrefsKey))
      {
        PlayerPrefs.DeleteKey(AdvancedModePlayerPrefsKey);
        PlayerPrefs.Save();
      }
      return enabled;
    }
  }
}
