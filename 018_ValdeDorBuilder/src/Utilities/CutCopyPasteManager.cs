/*
 * Keeps a static clipboard of selected sparks and recreates them as new sparks on paste, all
 * inside one undo group. A cut or copy stores a JSON clone of each spark with causes and effects
 * emptied, paired with the original. Paste opens the undo group, then a coroutine loads each
 * clone, registers it and records its creation, and after a cut queues the original for
 * destruction. PasteSparksCoroutine submits the group that PasteSparks opened, so the two must
 * stay paired.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Utilities
{
    public static class CutCopyPasteManager
    {
        /// <summary>
        /// Raised before the clipboard is replaced, on each cut or copy of a non-empty selection.
        /// </summary>
        public static Action OnSparkAddedToClipboard;

        /// <summary>
        /// Each entry pairs the stored clone with the spark it came from; a cut-paste destroys that
        /// spark once the clone loads.
        /// </summary>
        private static List<(Spark.Json sparkClone, Spark original)> clipboard = new();

        // Tracks whether the last action placed objects in the clipboard
        // was a Cut (i.e. original sparks should be destroyed on Paste)
        // vs a Copy (original sparks should stay).
        private static bool _wasCut;

        /// <summary>
        /// Stages a behavior-free JSON clone of each currently-selected spark.
        /// Cut flips the mode so Paste removes the originals.
        /// </summary>
        public static void CutSelectedSparks()
        {
            AddToClipboard(Singleton<StateManager>.Instance.Assets.SelectedSparks, true);
        }

        public static void CopySelectedSparks()
        {
            AddToClipboard(Singleton<StateManager>.Instance.Assets.SelectedSparks, false);
        }

        public static void AddToClipboard(
            Collection<Spark> selectedSparks,
            bool cutObjects)
        {
            // An empty selection returns early and keeps the previous clipboard contents and cut
            // or copy mode.
            if (selectedSparks.Count == 0)
                return;

            OnSparkAddedToClipboard?.Invoke();

            _wasCut = cutObjects;
            clipboard.Clear();

            foreach (var spark in selectedSparks)
            {
                var behaviorFreeClone =
                    new Spark.Json(spark)
                    {
                        CauseInstances = new List<Cause.Json>(),
                        EffectInstances = new List<Effect.Json>()
                    };

                clipboard.Add((behaviorFreeClone, spark));
            }

            // The true argument tells listeners the clipboard now holds sparks; ClearClipboard and
            // a completed cut-paste send false.
            EventManager.TriggerEvent(
                UtilityEventCatalog.CLIPBOARD_SPARK_ADDED,
                true);
        }

        public static void PasteSparks()
        {
            if (clipboard.Count == 0)
                return;

            // The group opened here stays open across the coroutine's frames and is closed by
            // SubmitGroup at its end.
            if (_wasCut)
                UndoManager.StartGroup("Cut and Paste");
            else
                UndoManager.StartGroup("Paste");

            Lifecycle.StartCoroutine(PasteSparksCoroutine());
        }
        
        // Instantiates every clipboard entry as a new spark, destroys the
        // originals after a Cut, and submits the undo group.
        private static IEnumerator PasteSparksCoroutine()
        {
            var assetCache = Singleton<AssetCache>.Instance;

            assetCache.SelectedSparks.Clear();

            var clonedSparks = new List<Spark>();

            foreach (var (sparkClone, originalSpark) in clipboard)
            {
                // CreateSparkFromJson adds to clonedSparks only on success, so an unchanged count
                // means this entry's clone failed to load.
                var countBeforeLoad = clonedSparks.Count;

                yield return CreateNewSparkFromJson(
                    sparkClone,
                    clonedSparks);

                // A Copy, an original that no longer exists, or a clone that failed to load
                // destroys nothing.
                if (!_wasCut || originalSpark == null || clonedSparks.Count == countBeforeLoad)
                    continue;

                originalSpark.QueueDestroy();
            }

            // Only top-level clones are passed; contained sparks load with a null list and are not
            // included.
            EventManager.TriggerEvent(
                UtilityEventCatalog.GlueElements,
                clonedSparks);

            if (_wasCut)
            {
                // After a cut, the originals are gone, so the clipboard is emptied to stop a
                // second paste; after a copy, it is kept for repeated pastes.
                clipboard.Clear();

                EventManager.TriggerEvent(
                    UtilityEventCatalog.CLIPBOARD_SPARK_ADDED,
                    false);
            }

            UndoManager.SubmitGroup();
        }

        private static IEnumerator CreateNewSparkFromJson(
            Spark.Json sparkJson,
            List<Spark> clonedSparks)
        {
            // The top-level spark loads from the CloneNewGuid result, and its contained sparks are
            // then taken from that same result.
            var newSparkJson =
                sparkJson.CloneNewGuid();

            yield return CreateSparkFromJson(
                newSparkJson,
                clonedSparks);

            // Contained sparks load after their parent, each with causes and effects emptied and
            // with a null list, so they are not added to clonedSparks.
            foreach (var subSparkJson in newSparkJson.ContainedSparks)
            {
                subSparkJson.CauseInstances =
                    new List<Cause.Json>();

                subSparkJson.EffectInstances =
                    new List<Effect.Json>();

                yield return CreateSparkFromJson(
                    subSparkJson,
                    null);
            }
        }
        
        private static IEnumerator CreateSparkFromJson(
            Spark.Json json,
            List<Spark> clonedSparks)
        {
            var loadedTask =
                SparkJsonLoader.Instance.Load(json);

            // Polls the load task once per frame so the editor keeps running while it completes.
            while (!loadedTask.IsCompleted)
                yield return null;

            // On failure, the error is logged and nothing is registered, recorded or added to
            // clonedSparks.
            if (loadedTask.IsFaulted)
            {
                UnityEngine.Debug.LogError(
                    $"Failed to load spark json for {json.Name}: {loadedTask.Exception}");
                yield break;
            }

            var spark = loadedTask.Result;

            spark.Actor.SetActive(true);

            Spark.IncrementNameIfDuplicate(spark);

            var state = Singleton<StateManager>.Instance;

            state.Assets.LoadedSparks.Add(spark);

            // Recorded while the paste group is open, so every spawn in one paste lands in a
            // single undo group.
            UndoManager.RecordChange(
                "Spawn Object",
                new SparkCreateCommand(spark, true));

            clonedSparks?.Add(spark);
        }

        /// <summary>
        /// Empties the clipboard without changing the cut or copy mode and tells listeners it holds
        /// nothing.
        /// </summary>
        public static void ClearClipboard()
        {
            clipboard.Clear();

            EventManager.TriggerEvent(
                UtilityEventCatalog.CLIPBOARD_SPARK_ADDED,
                false);
        }
    }
}
