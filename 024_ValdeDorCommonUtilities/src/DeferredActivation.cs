/*
 * Queues state changes while a candidate is being prepared. Commit applies them in request order,
 * and their optional restore actions are recorded for undo. Complete then makes them permanent,
 * while Dispose undoes them in reverse order and runs the dispose callbacks. Enter publishes the
 * instance through an AsyncLocal as Current, and disposing the returned scope puts back the
 * previous one. The extension methods read Current so that, while preparing, child-component
 * lookups skip components hidden by an inactive object below InactiveRoot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
  /// <summary>
  /// Optional snapshot candidate-root activation for menu children.
  /// </summary>
  public sealed class DeferredActivation : IDisposable
  {
    /// <summary>
    /// AsyncLocal makes Current flow with the async execution context, so separate async flows can
    /// each see a different instance.
    /// </summary>
    private static readonly AsyncLocal<DeferredActivation> _current = new();

    public static DeferredActivation Current => _current.Value;
    public Transform InactiveRoot { get; }

    /// <summary>
    /// True only while a current instance exists that has neither committed nor been disposed.
    /// </summary>
    public static bool IsPreparing
    {
      get
      {
        DeferredActivation candidate = Current;
        return candidate is { IsCommitted: false, IsDisposed: false };
      }
    }

    /// <summary>
    /// Restore actions wait here and are pushed onto _restore only when Commit applies their
    /// action.
    /// </summary>
    private readonly List<(Action Activate, Action Restore)> _pending = new();
    /// <summary>
    /// A stack, so Dispose undoes applied changes last-first.
    /// </summary>
    private readonly Stack<Action> _restore = new();
    private readonly List<Action> _onCompleted = new();
    private readonly List<Action> _onDisposed = new();
    private bool _committed;
    private bool _disposed;
    private bool _completed;

    public bool IsCommitted => _committed;
    public bool IsCompleted => _completed;
    public bool IsDisposed => _disposed;

    public DeferredActivation(Transform inactiveRoot = null)
    {
      InactiveRoot = inactiveRoot;
    }

    /// <summary>
    /// Scopes nest: each remembers the Current it replaced, so they should be disposed in reverse
    /// order of entry.
    /// </summary>
    public IDisposable Enter()
    {
      DeferredActivation previous = _current.Value;
      _current.Value = this;
      return new Scope(previous);
    }

    /// <summary>
    /// Enqueues a state change.
    /// </summary>
    public void Enqueue(Action action, Action restore = null)
    {
      // After Dispose, changes are dropped silently. After Commit they run at once and their
      // restore is never recorded.
      if (_disposed)
        return;
      if (_committed)
      {
        action();
        return;
      }
      _pending.Add((action, restore));
    }

    /// <summary>
    /// Applies all deferred changes in request order.
    /// </summary>
    public void Commit()
    {
      if (_disposed || _committed)
        throw new InvalidOperationException("Candidate activation is no longer available.");
      try
      {
        // The restore is pushed before its action runs, so a throwing action is undone too. For
        // example, if the second of three actions throws, Dispose restores the second and then the
        // first, and the third is never applied.
        for (int i = 0; i < _pending.Count; i++)
        {
          var (action, restore) = _pending[i];
          if (restore != null)
            _restore.Push(restore);
          action();
        }
        // The committed flag is set only after every pending action succeeded.
        _committed = true;
        _pending.Clear();
      }
      catch
      {
        Dispose();
        throw;
      }
    }

    /// <summary>
    /// Marks the transaction as successfully committed.
    /// </summary>
    public void Complete()
    {
      if (!_committed || _disposed)
        throw new InvalidOperationException("Candidate activation has not committed.");
      // Clearing restores makes the committed changes permanent; a later Dispose then undoes
      // nothing.
      _restore.Clear();
      _completed = true;
      // Each callback is isolated, so a throwing one is logged and the rest still run.
      foreach (Action action in _onCompleted)
      {
        try
        {
          action();
        }
        catch (Exception exception)
        {
          Debug.LogException(exception);
        }
      }
      _onCompleted.Clear();
    }

    /// <summary>
    /// Registering after completion runs the action at once; registering after Dispose ignores it.
    /// </summary>
    public void OnCompleted(Action action)
    {
      if (_disposed)
        return;
      if (_completed)
      {
        action();
        return;
      }
      _onCompleted.Add(action);
    }

    /// <summary>
    /// No disposed check here. An action added after Dispose is stored and runs only if Dispose is
    /// called again.
    /// </summary>
    public void OnDisposed(Action action)
    {
      _onDisposed.Add(action);
    }

    public void Dispose()
    {
      // Clearing _onCompleted means completion callbacks never run after a rollback.
      _disposed = true;
      _pending.Clear();
      _onCompleted.Clear();
      while (_restore.Count > 0)
      {
        try
        {
          _restore.Pop()();
        }
        catch (Exception exception)
        {
          Debug.LogException(exception);
        }
      }
      foreach (Action action in _onDisposed)
      {
        try
        {
          action();
        }
        catch (Exception exception)
        {
          Debug.LogException(exception);
        }
      }
      _onDisposed.Clear();
    }

    /// <summary>
    /// Returned by Enter. Its Dispose restores the saved Current whatever Current holds at that
    /// moment.
    /// </summary>
    private sealed class Scope : IDisposable
    {
      private readonly DeferredActivation _previous;
      public Scope(DeferredActivation previous) => _previous = previous;
      public void Dispose() => _current.Value = _previous;
    }
  }

  public static class CandidateComponentExtensions
  {
    public static T GetCandidateComponentInChildren<T>(this GameObject root) where T : Component
    {
      // Outside preparation, this is Unity's normal lookup.
      if (!DeferredActivation.IsPreparing)
        return root.GetComponentInChildren<T>();
      // Returns the first surviving element of the filtered array, or null if none survive.
      foreach (T component in root.GetCandidateComponentsInChildren<T>())
        return component;
      return null;
    }

    public static T GetCandidateComponentInChildren<T>(this Component root) where T : Component
    {
      return root.gameObject.GetCandidateComponentInChildren<T>();
    }

    public static T[] GetCandidateComponentsInChildren<T>(this Component root) where T : Component
    {
      return root.gameObject.GetCandidateComponentsInChildren<T>();
    }

    public static T[] GetCandidateComponentsInChildren<T>(this GameObject root) where T : Component
    {
      Transform boundary = DeferredActivation.Current?.InactiveRoot;
      // Without a boundary, the default lookup is used even while preparing.
      if (!DeferredActivation.IsPreparing || boundary == null)
        return root.GetComponentsInChildren<T>();
      // Includes inactive objects, then compacts the kept ones to the front of the same array.
      T[] components = root.GetComponentsInChildren<T>(true);
      int index = 0;
      foreach (T component in components)
      {
        // Components on the root itself are always kept, even if the root is inactive.
        if (component.transform == root.transform)
        {
          components[index++] = component;
          continue;
        }
        bool reachable = true;
        // Walks from the component up to the boundary, excluding the boundary itself. Any inactive
        // object on the way, including the root, excludes the component. If the boundary is not an
        // ancestor, the walk checks every ancestor up to the scene root.
        for (Transform transform = component.transform;
             transform != null && transform != boundary;
             transform = transform.parent)
        {
          if (!transform.gameObject.activeSelf)
          {
            reachable = false;
            break;
          }
        }
        if (reachable)
          components[index++] = component;
      }
      // Trims the array to the kept count.
      Array.Resize(ref components, index);
      return components;
    }
  }
}
