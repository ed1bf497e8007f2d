/*
 * Builds the runtime copy of one chapter under a hidden root GameObject and then activates it.
 * Prepare sets the source, book and asset source, and enters the preparation as the ambient
 * Current. It rebuilds the map and sparks from JSON, runs the BeforeActivation callbacks, and
 * disposes itself if any step throws. The caller then runs Commit, which moves the root under the
 * actor hierarchy and activates it, and then Complete. Dispose tears down the map, every
 * registered spark and the root, and can be called more than once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.StateData;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Packages {
  /// <summary>
  /// Owns exactly one prepared chapter. Dispose destroys only this instance.
  /// </summary>
  internal sealed class ChapterPreparation : IDisposable {
    /// <summary>
    /// Holds the preparation set by Enter for the current async flow, so Current survives the
    /// awaits inside Prepare until Scope restores the previous value.
    /// </summary>
    static readonly AsyncLocal<ChapterPreparation> _current = new();

    /// <summary>
    /// Created inactive, so nothing built under it runs Awake or OnEnable until Commit activates
    /// it.
    /// </summary>
    readonly GameObject _root;
    /// <summary>
    /// Types claimed through RequireExclusive; a second claim of the same type in one chapter
    /// throws.
    /// </summary>
    readonly HashSet<Type> _exclusiveTypes = new();
    /// <summary>
    /// Every registered spark, kept apart from Runtime.Sparks so Dispose can destroy sparks
    /// registered before Runtime was assigned.
    /// </summary>
    readonly List<Spark> _sparks = new();
    bool _disposed;

    internal static ChapterPreparation Current => _current.Value;
    internal DeferredActivation Activation { get; }
    internal Transform Root => _root.transform;
    internal Chapter Source { get; private set; }
    internal Chapter Runtime { get; private set; }
    internal Book Book { get; private set; }
    internal AssetSourceType AssetSource { get; private set; }
    internal bool IsNewBook { get; private set; }
    internal List<AssetCache.OnSelectedChapterChangeAboutDone> BeforeActivation { get; } = new();
    internal Dictionary<string, GameObject> ActorDefinitions { get; } = new();
    internal Dictionary<string, Lazy<Task<GameObject>>> ActorImports { get; } = new();

    internal ChapterPreparation() {
      _root = new GameObject("Preparing Chapter");
      _root.SetActive(false);
      if (Application.isPlaying) {
        // Keeps the root across scene loads in play mode; in edit mode the object is left as a
        // plain scene object.
        Object.DontDestroyOnLoad(_root);
      }
      Activation = new DeferredActivation(_root.transform);
    }

    /// <summary>
    /// Supports nesting: the previous Current is captured and restored by Scope.Dispose, together
    /// with the activation scope.
    /// </summary>
    internal IDisposable Enter() {
      var previous = _current.Value;
      _current.Value = this;
      return new Scope(previous, Activation.Enter());
    }

    internal void Register(Spark spark) {
      _sparks.Add(spark);
      // Before Runtime is assigned, the spark is only tracked for disposal and is not added to any
      // chapter.
      var runtime = Runtime;
      runtime?.Sparks.Add(spark);
    }

    internal static async Task<ChapterPreparation> Prepare(Chapter chapter,
                                                            Book book,
                                                            bool restoreSavedState = false,
                                                            AssetSourceType? assetSource = null) {
      var preparation = new ChapterPreparation {
        Source = chapter,
        Book = book,
        AssetSource = assetSource ?? Singleton<StateData>.Instance.AssetSource,
        IsNewBook = !ReferenceEquals(book, Singleton<AssetCache>.Instance.LoadedBook),
      };
      if (preparation.IsNewBook) {
        InputControl.PrepareBookChange(preparation.Activation);
        XrConfig.PrepareBookChange(preparation.Activation);
      }
      try {
        using var scope = preparation.Enter();
        preparation.Runtime = new Chapter();
        new Chapter.Json(chapter).Apply(preparation.Runtime);

        // For the selected chapter, the live Map and Sparks objects are serialized so current
        // in-memory state is used. Otherwise, or when restoring saved state, the stored JSON is
        // used.
        var useSelectedChapterState = chapter.IsSelected && !restoreSavedState;
        var mapSource = useSelectedChapterState
          ? new Map.Json(chapter.Map)
          : chapter.MapJson;
        var sparkSources = useSelectedChapterState
          ? chapter.Sparks.Select(spark => new Spark.Json(spark)).ToList()
          : chapter.SparksJson;
        // The serialize-then-deserialize round trip gives the loaders new JSON objects, so loading
        // cannot modify the source chapter's data.
        var mapJson = Json.Deserialize<Map.Json>(Json.Serialize(mapSource))!;
        var preparedSparksJson = Json.Deserialize<List<Spark.Json>>(Json.Serialize(sparkSources))!;
        preparation.Runtime.Map = await MapJsonLoader.Instance.Load(mapJson, false);
        await SparkJsonLoader.Instance.Load(preparedSparksJson);
        // Runs only after every spark is loaded, so each container can resolve references to
        // sparks anywhere in the list.
        foreach (var holder in preparation.Runtime.Sparks.OfType<IHoldUIContainer>()) {
          holder.Container.CheckSparksLoadedFromList(preparation.Runtime.Sparks);
        }
        // Iterates over a snapshot, so a callback that adds to BeforeActivation does not break the
        // loop. Callbacks are awaited one at a time, in registration order.
        foreach (var callback in preparation.BeforeActivation.ToArray()) {
          await callback();
        }
        return preparation;
      }
      catch {
        // A failure anywhere destroys the partly built objects before the exception propagates.
        preparation.Dispose();
        throw;
      }
    }

    internal void RequireExclusive(Type type) {
      if (!_exclusiveTypes.Add(type)) {
        throw new InvalidOperationException(
          $"Chapter contains multiple mutually exclusive Sparks of type '{type.Name}'.");
      }
    }

    internal void Commit() {
      Activation.Commit();
      _root.transform.SetParent(Singleton<ActorHierarchy>.Instance.Actors, false);
      _root.name = "Loaded Chapter";
      // Keep autostart disabled while the hierarchy is activated and restore
      // each source's playOnAwake afterwards; errors logged during activation
      // fail the load.
      string activationError = null;
      // Only the first error, exception or assert logged during activation is kept.
      void CaptureActivationError(string message, string stackTrace, LogType type) {
        if (type is LogType.Error or LogType.Exception or LogType.Assert) {
          activationError ??= $"{message}\n{stackTrace}";
        }
      }
      Application.logMessageReceived += CaptureActivationError;
      var activationSources = _root
        .GetComponentsInChildren<AudioSource>(true)
        .Where(source => source.playOnAwake)
        .ToArray();
      try {
        foreach (var source in activationSources) {
          source.playOnAwake = false;
        }
        _root.SetActive(true);
      }
      finally {
        // A source destroyed during activation compares equal to null and is skipped. Only sources
        // that had playOnAwake set are switched back on.
        foreach (var source in activationSources) {
          if (source != null) {
            source.playOnAwake = true;
          }
        }
        Application.logMessageReceived -= CaptureActivationError;
      }
      // Thrown only after the log handler is removed and playOnAwake is restored, so a failed
      // activation leaves no handler attached.
      if (activationError != null) {
        throw new BookContentException(
          "RuntimeActivationFailed", activationError,
          Source.Guid.ToString(), BookLoadOutcome.Failed);
      }
    }

    internal void Complete() {
      Activation.Complete();
    }

    /// <summary>
    /// Safe to call repeatedly. Activation is disposed first, then the map and sparks, then the
    /// root that holds them.
    /// </summary>
    public void Dispose() {
      if (_disposed) return;
      _disposed = true;
      Activation.Dispose();
      if (Runtime?.Map is { IsValid: true }) {
        Runtime.Map.Destroy();
      }
      foreach (var spark in _sparks) {
        if (!spark.IsValid) continue;
        // Each destroy is isolated, so one throwing spark is logged and the rest are still
        // destroyed.
        try {
          spark.Destroy();
        }
        catch (Exception e) {
          Debug.LogException(e);
        }
      }
      if (_root != null) {
        // Edit mode uses DestroyImmediate because Unity does not allow deferred destruction
        // outside play mode.
        if (Application.isPlaying) ActorUtils.Destroy(_root);
        else Object.DestroyImmediate(_root);
      }
    }

    /// <summary>
    /// Restores the ambient state captured by Enter: it ends the activation scope first, then puts
    /// back the previous Current.
    /// </summary>
    sealed class Scope : IDisposable {
      readonly ChapterPreparation _previous;
      readonly IDisposable _activation;

      public Scope(ChapterPreparation previous, IDisposable activation) {
        _previous = previous;
        _activation = activation;
      }

      public void Dispose() {
        _activation.Dispose();
        _current.Value = _previous;
      }
    }
  }
}
