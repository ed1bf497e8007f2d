/*
 * Builds per-chapter lookup tables from the UIData.json entry that the book reader hands over. The
 * first table maps behavior Guids to step Guids. The second maps a (step, output index) slot to
 * the effect Guids bound to it. Initialize hooks a misc-read handler and a book-changed listener
 * once. HandleReadMisc indexes every "$id" object so "$ref" objects can be resolved, then rebuilds
 * the whole table set. HandleBookChanged empties the tables, except for the first book-changed
 * event after a read, which keeps them. GetBoundaryEffectIds and TryGetBehaviorStepId only read
 * the tables.
 */
namespace ValdeDor.Common.Runtime.Steps
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Assets.Loaders.Gameplay;
    using Assets.Types.Chapters;
    using Assets.Types.Utilities;
    using Manager.Event;
    using Utilities;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    /// <summary>
    /// Singleton with a private constructor, so all state lives in Instance and is filled through
    /// the static Initialize.
    /// </summary>
    public sealed class StepBehaviorBindingsDataHandler : IStepBehaviorBindingsProvider
    {
        private const string UI_DATA_FILE_NAME = "UIData.json";
        public static StepBehaviorBindingsDataHandler Instance { get; } = new StepBehaviorBindingsDataHandler();

        private EventListenerResponder _responderBookChanged;
        private bool _isInitialized;
        /// <summary>
        /// Set by every read of the UI data entry, whether parsing succeeded or not, and consumed
        /// by the next book-changed event.
        /// </summary>
        private bool _hasJustLoadedBindings;
        /// <summary>
        /// Keyed by chapter Guid. Each read rebuilds this from scratch and never merges into older
        /// contents.
        /// </summary>
        private readonly Dictionary<Guid, ChapterBindings> _chapters = new Dictionary<Guid, ChapterBindings>();

        private StepBehaviorBindingsDataHandler() { }

        /// <summary>
        /// Unity calls this after the first scene load. The _isInitialized guard stops a second
        /// call from registering the handlers twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Initialize()
        {
            if (Instance._isInitialized)
            {
                return;
            }

            BookReader.Instance.RegisterReadMisc(Instance.HandleReadMisc);
            Instance._responderBookChanged = new EventListenerResponder
            {
                ActionOnSuccess = Instance.HandleBookChanged,
            };
            EventManager.AddListener(CommonEventCatalog.OnBookLoadedChange, Instance._responderBookChanged);
            Instance._isInitialized = true;
        }

        /// <summary>
        /// Returns the stored list itself for a known chapter, step and output, otherwise an empty
        /// array. A null chapter or an unknown key gives an empty result instead of throwing.
        /// </summary>
        public IEnumerable<Guid> GetBoundaryEffectIds(Chapter chapter, Guid stepId, int outputIndex)
        {
            if (chapter is not null && _chapters.TryGetValue(chapter.Guid, out var chapterBindings) &&
                chapterBindings.BoundaryEffects.TryGetValue((stepId, outputIndex), out var effectIds))
            {
                return effectIds;
            }

            return Array.Empty<Guid>();
        }

        /// <summary>
        /// stepId is Guid.Empty whenever the result is false, including when chapter is null.
        /// </summary>
        public bool TryGetBehaviorStepId(Chapter chapter, Guid behaviorId, out Guid stepId)
        {
            stepId = Guid.Empty;
            return chapter is not null &&
                   _chapters.TryGetValue(chapter.Guid, out var chapterBindings) &&
                   chapterBindings.BehaviorSteps.TryGetValue(behaviorId, out stepId);
        }

        /// <summary>
        /// Lets exactly one book-changed event after a read pass without clearing. With no read
        /// before it, the tables are emptied.
        /// </summary>
        private void HandleBookChanged(object _)
        {
            if (_hasJustLoadedBindings)
            {
                _hasJustLoadedBindings = false;
                return;
            }

            _chapters.Clear();
        }

        private void HandleReadMisc(string key, string value)
        {
            // Every other misc entry is ignored, and the name match is exact and case-sensitive.
            if (!string.Equals(key, UI_DATA_FILE_NAME, StringComparison.Ordinal))
            {
                return;
            }

            // The old bindings are dropped before parsing, and the flag is set even if parsing
            // then fails.
            _chapters.Clear();
            _hasJustLoadedBindings = true;

            try
            {
                var root = JObject.Parse(value);
                if (root["chapters"] is not JObject chapters)
                {
                    throw new FormatException("Missing chapter bindings object.");
                }

                // The first pass indexes every object at any depth that carries a "$id", so later
                // "$ref" objects can be resolved. When an id appears twice, the first object is
                // kept.
                var referencesById = new Dictionary<string, JObject>(StringComparer.Ordinal);
                foreach (var obj in root.Descendants().OfType<JObject>())
                {
                    var refId = (string)obj["$id"];
                    if (!string.IsNullOrEmpty(refId))
                    {
                        referencesById.TryAdd(refId, obj);
                    }
                }

                var skippedCount = 0;
                foreach (var property in chapters.Properties())
                {
                    // Property names that are not Guids are skipped without counting. A chapter
                    // value that is not an object, or whose "$ref" is unknown, is counted as
                    // skipped.
                    if (!Guid.TryParse(property.Name, out var chapterId))
                    {
                        continue;
                    }

                    var chapter = ResolveObject(property.Value, referencesById);
                    if (chapter is null)
                    {
                        skippedCount++;
                        continue;
                    }

                    // skippedCount is passed by ref, so invalid entries found inside every chapter
                    // add up to the single total logged below.
                    _chapters[chapterId] = ReadChapter(chapter, referencesById, ref skippedCount);
                }

                if (skippedCount > 0)
                {
                    LogUtility.LogWarning($"[StepRunner] Skipped {skippedCount} invalid step behavior bindings in {UI_DATA_FILE_NAME}.");
                }
            }
            catch (Exception exception)
            {
                // Any exception, including the FormatException above, leaves no partial bindings
                // behind.
                _chapters.Clear();
                LogUtility.LogWarning($"[StepRunner] Could not read step behavior bindings from {UI_DATA_FILE_NAME}. Bindings cleared. {exception}");
            }
        }

        /// <summary>
        /// Makes three passes over the chapter. Step sub-graphs map sub-graph Guid to StepId in
        /// both directions. Behaviors whose SubGraph is a step graph map behavior Guid to StepId.
        /// Boundary connections attach effect Guids to (step, output) slots through the sub-graph
        /// map. Entries that are not step graphs are ignored without counting.
        /// </summary>
        private static ChapterBindings ReadChapter(JObject chapter, IReadOnlyDictionary<string, JObject> references, ref int skippedCount)
        {
            var chapterBindings = new ChapterBindings();
            var stepByBehaviorId = new Dictionary<Guid, Guid>();
            var behaviorIdByStepId = new Dictionary<Guid, Guid>();

            foreach (var obj in ReadArray(chapter["SubGraphs"]))
            {
                var subGraph = ResolveObject(obj, references);
                if (!IsStepGraph(subGraph))
                {
                    continue;
                }

                var subGraphId = ReadGuid(subGraph, "Guid");
                var stepId = ReadGuid(subGraph, "StepId");
                if (subGraphId == Guid.Empty || stepId == Guid.Empty)
                {
                    skippedCount++;
                    continue;
                }

                // TryAdd keeps the first pairing in both maps. A later sub-graph with the same
                // Guid or StepId is dropped without counting.
                stepByBehaviorId.TryAdd(subGraphId, stepId);
                behaviorIdByStepId.TryAdd(stepId, subGraphId);
            }

            foreach (var obj in ReadArray(chapter["Behaviors"]))
            {
                var behavior = ResolveObject(obj, references);
                var subGraph = ResolveObject(behavior?["SubGraph"], references);
                if (!IsStepGraph(subGraph))
                {
                    continue;
                }

                var behaviorId = ReadGuid(behavior, "Guid");
                var stepId = ReadGuid(subGraph, "StepId");
                if (behaviorId == Guid.Empty || stepId == Guid.Empty)
                {
                    skippedCount++;
                    continue;
                }

                chapterBindings.BehaviorSteps.TryAdd(behaviorId, stepId);
            }

            foreach (var obj in ReadArray(chapter["StepBoundaryConnections"]))
            {
                var boundary = ResolveObject(obj, references);
                var stepBehaviorId = ReadGuid(boundary, "StepSubGraphGuid");
                var effectId = ReadGuid(boundary, "EffectGuid");

                // A boundary counts as invalid when its effect Guid is missing or empty, when its
                // sub-graph is not a known step graph, or when OutputIndex is anything other than
                // 0 or 1 (for example "2" or "x").
                if (effectId == Guid.Empty ||
                    !stepByBehaviorId.TryGetValue(stepBehaviorId, out var stepId) ||
                    !int.TryParse(boundary?["OutputIndex"]?.ToString(), out var outputIndex) ||
                    outputIndex is not (0 or 1))
                {
                    skippedCount++;
                    continue;
                }

                // Runtime advancement currently has one precedence slot per step and
                // output. Duplicate boundary knobs are therefore configuration errors.
                if (behaviorIdByStepId[stepId] != stepBehaviorId)
                {
                    // Only the first sub-graph recorded for a step supplies that step's
                    // boundaries. The lookup always finds stepId, because both maps are filled
                    // from the same pairs. Example: sub-graphs A and B both carry StepId S. S maps
                    // back to A, so B's connections are dropped here without adding to
                    // skippedCount.
                    continue;
                }

                // Several effects may share one slot, and they keep the order they appear in the
                // array.
                var key = (stepId, outputIndex);
                if (!chapterBindings.BoundaryEffects.TryGetValue(key, out var effectIds))
                {
                    effectIds = new List<Guid>();
                    chapterBindings.BoundaryEffects.Add(key, effectIds);
                }

                effectIds.Add(effectId);
            }

            return chapterBindings;
        }

        private static IEnumerable<JToken> ReadArray(JToken token)
        {
            // Missing or non-array values read as empty, so an absent section is not an error.
            return token is JArray array ? array : Enumerable.Empty<JToken>();
        }

        /// <summary>
        /// Returns the object itself, or the object its "$ref" names. Returns null when the token
        /// is not an object or the "$ref" is unknown.
        /// </summary>
        private static JObject ResolveObject(JToken token, IReadOnlyDictionary<string, JObject> references)
        {
            if (token is not JObject item)
            {
                return null;
            }

            var refId = (string)item["$ref"];
            return refId is null
                ? item
                : references.TryGetValue(refId, out var resolved) ? resolved : null;
        }

        private static bool IsStepGraph(JObject graph)
        {
            // The value is parsed from its text, so a JSON boolean and a string such as "true" or
            // "True" both pass. A null graph gives false.
            return bool.TryParse(graph?["IsStepSubGraph"]?.ToString(), out var isStepGraph) && isStepGraph;
        }

        private static Guid ReadGuid(JObject item, string propertyName)
        {
            // A null item, a missing property or unparsable text all give Guid.Empty, which the
            // callers treat as invalid.
            return Guid.TryParse(item?[propertyName]?.ToString(), out var result) ? result : Guid.Empty;
        }

        private sealed class ChapterBindings
        {
            public Dictionary<Guid, Guid> BehaviorSteps { get; } = new Dictionary<Guid, Guid>();
            public Dictionary<(Guid stepId, int outputIndex), List<Guid>> BoundaryEffects { get; } = new Dictionary<(Guid, int), List<Guid>>();
        }
    }
}
