/*
 * Routes node-graph edits made through bindable UI wrappers (selection, deletion, connecting and
 * disconnecting) onto the underlying chapter, spark and behavior objects. Selection lives in
 * shared lists on the StateManager singleton, and the select, deselect and delete methods all read
 * and edit those same lists. A connection request goes from a public method to an internal
 * dispatcher, which tries each Try* helper in a fixed order until one succeeds; most helpers test
 * both orientations of the pair. Undo entries wrap the internal methods, so undo and redo run the
 * model edit again without recording another entry. A registered external handler that claims a
 * pair takes precedence over all built-in routing.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public static class UIManager
    {
        /// <summary>
        /// Lets code outside this class take over connection pairs that the built-in helpers do not
        /// know. CanHandle is asked first, and a true answer sends the pair to Connect or
        /// Disconnect instead of the built-in routing.
        /// </summary>
        public interface IExternalGraphConnectionHandler
        {
            bool CanHandle(IConnection a, IConnection b);
            bool Connect(IConnection a, IConnection b);
            bool Disconnect(IConnection a, IConnection b);
        }

        /// <summary>
        /// Only one handler is held; setting another replaces it, and null turns the external path
        /// off.
        /// </summary>
        private static IExternalGraphConnectionHandler _externalGraphConnectionHandler;

        public static void SetExternalGraphConnectionHandler(IExternalGraphConnectionHandler handler)
        {
            _externalGraphConnectionHandler = handler;
        }

        /// <summary>
        /// Returns true only for sparks, causes and effects. Any other asset, including null, is
        /// only deselected and gives false, so chapters are not deleted here.
        /// </summary>
        public static bool Delete(IAsset asset)
        {
			// Deselecting first keeps the selection lists free of an object that is about to be
			// destroyed.
			Deselect(asset);

            if (asset is BindableSpark spark) 
            {
                // A spark is destroyed directly, and no undo entry is recorded for it.
                spark.Target?.Destroy();
                return true;
            }

            else if (asset is BindableCause cause)
            {
                // Causes and effects go through a command that is run here and then handed to the
                // undo manager, so the deletion can be undone.
                BehaviorDestroyCommand behaviorDestroyCommand = new(cause.Target);
                behaviorDestroyCommand.Do();

                UndoManager.RecordChange($"Delete {cause.Target.Name}", behaviorDestroyCommand);
                return true;
            }

            else if (asset is BindableEffect effect)
            {
                BehaviorDestroyCommand behaviorDestroyCommand = new(effect.Target);
                behaviorDestroyCommand.Do();

                UndoManager.RecordChange($"Delete {effect.Target.Name}", behaviorDestroyCommand);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Causes and effects are both checked against the single behaviors list, and chapters
        /// against the UI chapter list.
        /// </summary>
        public static bool IsSelected(IAsset asset)
        {
            if (asset is BindableChapter chapter)
                return Singleton<StateManager>.Instance.Assets.ChaptersSelectedInUI.Contains(chapter.Target);

            if (asset is BindableSpark spark)
                return Singleton<StateManager>.Instance.Assets.SelectedSparks.Contains(spark.Target);

            if (asset is BindableCause cause)
                return Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Contains(cause.Target);

            if (asset is BindableEffect effect)
                return Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Contains(effect.Target);

            return false;
        }

        /// <summary>
        /// The asset type is treated as bit flags. A behavior clears the selected elements plus the
        /// spark and behavior selections, and a chapter clears the element and chapter selections.
        /// Any other type clears nothing, so the asset is added to the existing selection.
        /// </summary>
        public static void SelectSolo(IAsset asset)
        {
            if ((asset.AssetType & AssetType.Behavior) != 0)
            {
                Singleton<UIData>.Instance.SelectedElements.Clear();
                DeselectAll(AssetType.Spark);
                DeselectAll(AssetType.Behavior);
            }

            if ((asset.AssetType & AssetType.Chapter) != 0)
            {
                Singleton<UIData>.Instance.SelectedElements.Clear();
                DeselectAll(AssetType.Chapter);
            }

            SelectAdditive(asset);
        }
        /// <summary>
        /// Adds to the current selection without clearing it, except that choosing a cause or
        /// effect replaces the spark selection.
        /// </summary>
        public static void SelectAdditive(IAsset asset)
        {
            if (asset == null) 
                return;

            if (asset is BindableChapter chapter)
            {
                Singleton<StateManager>.Instance.Assets.ChaptersSelectedInUI.Add(chapter.Target);
            }

            else if (asset is BindableSpark spark)
            {
                SparkSelectionUtility.TryAddSelected(spark.Target);
            }

            else if (asset is BindableCause cause)
            {
                // A behavior whose spark cannot be selected is ignored completely, leaving every
                // selection list unchanged.
                if (!SparkSelectionUtility.IsSelectable(cause.Target.Spark as Spark))
                    return;
                // Only one spark can be selected alongside behaviors: the earlier sparks are
                // cleared and the behavior's own spark becomes the selected one.
                DeselectAll(AssetType.Spark);
                SparkSelectionUtility.TryAddSelected(cause.Target.Spark as Spark);
                // The Contains check keeps the behavior list free of duplicates when the same node
                // is clicked again.
                if (!Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Contains(cause.Target))
                    Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Add(cause.Target);
            }

            else if (asset is BindableEffect effect)
            {
                if (!SparkSelectionUtility.IsSelectable(effect.Target.Spark as Spark))
                    return;
                DeselectAll(AssetType.Spark);
                SparkSelectionUtility.TryAddSelected(effect.Target.Spark as Spark);
                if (!Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Contains(effect.Target))
                    Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Add(effect.Target);
            }
        }
        /// <summary>
        /// The chapter check is separate from the else-if chain below, but the types exclude each
        /// other, so at most one list is changed.
        /// </summary>
        public static void Deselect(IAsset asset)
        {
            if (asset is BindableChapter chapter)
                Singleton<StateManager>.Instance.Assets.ChaptersSelectedInUI.Remove(chapter.Target);

            if (asset is BindableSpark spark)
                Singleton<StateManager>.Instance.Assets.SelectedSparks.Remove(spark.Target);

            else if (asset is BindableCause cause)
                Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Remove(cause.Target);

            else if (asset is BindableEffect effect)
                Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Remove(effect.Target);
        }
        /// <summary>
        /// Flags can be combined, so Spark | Behavior clears both lists in one call.
        /// </summary>
        public static void DeselectAll(AssetType assetType)
        {
            if ((assetType & AssetType.Spark) != 0)
                Singleton<StateManager>.Instance.Assets.SelectedSparks.Clear();

            if ((assetType & AssetType.Behavior) != 0)
                Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Clear();

            if ((assetType & AssetType.Chapter) != 0)
                Singleton<StateManager>.Instance.Assets.ChaptersSelectedInUI.Clear();
        }

        /// <summary>
        /// The switch matches exact values only. A combined flag value, or Chapter, matches no case
        /// and deletes nothing.
        /// </summary>
        public static void DeleteSelected(AssetType assetType)
        {
            switch(assetType)
            {
                case AssetType.Spark: DeleteAssets(Singleton<StateManager>.Instance.Assets.SelectedSparks); break;
                case AssetType.Cause:
                case AssetType.Effect:
                case AssetType.Behavior: DeleteAssets(Singleton<StateManager>.Instance.Assets.SelectedBehaviors); break;
            }
        }

        /// <summary>
        /// Runs backwards because each Delete deselects its asset and removes it from this same
        /// selection list. With three entries, index 2 is removed first while 0 and 1 stay valid. A
        /// forward loop would skip every other entry.
        /// </summary>
        public static void DeleteAssets(IReadOnlyList<object> sourceAssets)
        {
            for (int i = sourceAssets.Count - 1; i >= 0; i--)
                Delete(UILists.GetBindableAsset(sourceAssets[i]));
        }

        /// <summary>
        /// Returns whether a link was made. On the external path, validity is checked before the
        /// handler's Connect runs, and no undo entry is recorded.
        /// </summary>
        public static bool RequestConnection(IConnection a, IConnection b)
        {
            if (_externalGraphConnectionHandler?.CanHandle(a, b) == true)
            {
                bool connected = a.IsValidConnection(b)
                    && _externalGraphConnectionHandler.Connect(a, b);
                return connected;
            }

            // The undo entry is recorded only when the connection is made, so a refused pair (one
            // already linked, say) leaves no entry whose undo would remove an older link.
            bool made = RequestConnectionInternal(a, b);
            if (made)
                UndoManager.RecordChange("Connect nodes", new Command(
                    () => RequestConnectionInternal(a, b),
                    () => RequestDisconnectionInternal(a, b)));

            return made;
        }

        /// <summary>
        /// The first helper that reports success ends the search, so order matters. Step sub-graph
        /// links are tried before cause-effect links, and each helper returns false quickly when
        /// the container types do not match.
        /// </summary>
        private static bool RequestConnectionInternal(IConnection a, IConnection b)
        {
            if (!a.IsValidConnection(b))
                return false;

            if (_externalGraphConnectionHandler?.CanHandle(a, b) == true)
                return _externalGraphConnectionHandler.Connect(a, b);

            if (TryConnectStepSubGraphAndEffect(a, b))
                return true;

            if (TryConnectCauseAndEffect(a, b))
                return true;

            if (TryConnectEffectAndEffect(a, b))
                return true;

            if (TryConnectChapters(a, b))
                return true;

            if (TryConnectChapterToEnd(a, b))
                return true;

            if (TryConnectChapterToStart(a, b))
                return true;
            return false;
        }

        /// <summary>
        /// Keeps the two sides of a chapter link mirrored. If a is an input, b's chapter goes into
        /// a's Inputs and a's chapter goes into b's Outputs; otherwise the lists swap roles.
        /// </summary>
        private static bool TryConnectChapters(IConnection a, IConnection b)
        {
            if ((a.Container as BindableChapter)?.Target == null) return false;
            if ((b.Container as BindableChapter)?.Target == null) return false;

            (BindableChapter xAsChapter, BindableChapter yAsChapter) = (a.Container as BindableChapter, b.Container as BindableChapter);
            (IList<Chapter> targetsx, IList<Chapter> targetsy) = (a.IsInput ? xAsChapter.Target.Inputs : xAsChapter.Target.Outputs, a.IsInput ? yAsChapter.Target.Outputs : yAsChapter.Target.Inputs);

            // Only the first side is checked for an existing link, and an existing link refuses
            // the request, so connection undo is recorded only for new links.
            if (targetsx.Contains(yAsChapter.Target)) return false;

            targetsx.Add(yAsChapter.Target);
            targetsy.Add(xAsChapter.Target);

            // Both chapter wrappers are polled because the model lists were edited directly.
            xAsChapter.Poll();
            yAsChapter.Poll();
            return true;
        }

        /// <summary>
        /// Tries both orders of the pair, so it does not matter which end of the drag was the Start
        /// node.
        /// </summary>
        static bool TryConnectChapterToStart(IConnection a, IConnection b)
        {
            if (OneWayConnectChapterStart(a, b)) return true;
            if (OneWayConnectChapterStart(b, a)) return true;
            return false;


            static bool OneWayConnectChapterStart(IConnection x, IConnection y)
            {
                if ((x.Container as BindableChapter)?.Target == null) return false;
                if (!((y.Container) is ChapterStart)) return false;


                // The start chapter is read before the book is changed, so the chapter that loses
                // the start link is polled as well. This requires at least one entry in
                // StartChapters and in LoadedBooks.
                BindableChapter startChapter = UILists.StartChapters[0];
                BindableChapter xAsChapter = x.Container as BindableChapter;

                // Only the first loaded book is changed, and setting its start chapter replaces
                // whatever chapter started it before.
                UILists.LoadedBooks[0].Target.ChapterStart = xAsChapter.Target;
                startChapter?.Poll();
                xAsChapter.Poll();
                return true;
            }
        }
        
        /// <summary>
        /// Tries both orders of the pair. A chapter already in the book's end list refuses the
        /// request, so a duplicate link cannot be made.
        /// </summary>
        private static bool TryConnectChapterToEnd(IConnection a, IConnection b)
        {
            if (OneWayConnectChapterEnd(a, b)) return true;
            if (OneWayConnectChapterEnd(b, a)) return true;
            return false;


            static bool OneWayConnectChapterEnd(IConnection x, IConnection y)
            {
                if ((x.Container as BindableChapter)?.Target == null) return false;
                if (!((y.Container) is ChapterEnd)) return false;


                BindableBook book = UILists.LoadedBooks[0];
                BindableChapter xAsChapter = x.Container as BindableChapter;
                if (book.Target.ChaptersEnd.Contains(xAsChapter.Target)) return false;

                book.Target.ChaptersEnd.Add(xAsChapter.Target);

                xAsChapter.Poll();
                return true;
            }
        }

        /// <summary>
        /// Tries both orders, so either end of the drag can be the cause.
        /// </summary>
        static bool TryConnectCauseAndEffect(IConnection a, IConnection b)
        {
            if (OneWayCauseEffect(a, b)) return true;
            if (OneWayCauseEffect(b, a)) return true;
            return false;


            static bool OneWayCauseEffect(IConnection x, IConnection y)
            {
                if ((x.Container as BindableCause)?.Target == null) return false;
                if ((y.Container as BindableEffect)?.Target == null) return false;

                (BindableCause xAsCause, BindableEffect yAsEffect) = (x.Container as BindableCause, y.Container as BindableEffect);
                // The position of the dragged connector in the cause's Connections picks the
                // output slot. Dragging from a cause's second connector registers the effect at
                // index 1.
                int multiConnectionIndex = xAsCause.Connections.IndexOf(x);
                xAsCause.Target.Register(yAsEffect.Target, multiConnectionIndex);
                return true;
            }
        }

        
        /// <summary>
        /// Needs exactly one input and one output. Two inputs or two outputs give false before any
        /// container is looked at.
        /// </summary>
        static bool TryConnectEffectAndEffect(IConnection a, IConnection b)
        {
            if (a.IsInput == b.IsInput) return false;

            if ((a.Container as BindableEffect)?.Target == null) return false;
            if ((b.Container as BindableEffect)?.Target == null) return false;

            (BindableEffect xAsEffect, BindableEffect yAsEffect) = (a.Container as BindableEffect, b.Container as BindableEffect);
            // The effect that owns the output side registers the other one. When b is the input, a
            // is the output, so a's effect registers b's at the slot given by a's connector index.
            if (b.IsInput)
            {
                int multiConnectionIndex = xAsEffect.Connections.IndexOf(a);
                xAsEffect.Target.Register(yAsEffect.Target, multiConnectionIndex);
            }

            else
            {
                int multiConnectionIndex = yAsEffect.Connections.IndexOf(b);
                yAsEffect.Target.Register(xAsEffect.Target, multiConnectionIndex);
            }

            return true;
        }

        /// <summary>
        /// On the external path, the handler's result is returned directly and no undo entry is
        /// recorded.
        /// </summary>
        public static bool RequestDisconnection(IConnection a, IConnection b)
        {
            if (_externalGraphConnectionHandler?.CanHandle(a, b) == true)
            {
                bool disconnected = _externalGraphConnectionHandler.Disconnect(a, b);
                return disconnected;
            }

            // The undo command swaps the internal methods of the connect case: redo disconnects
            // and undo connects again.
            UndoManager.RecordChange("Disconnect nodes", new Command(
                () => RequestDisconnectionInternal(a, b),
                () => RequestConnectionInternal(a, b)));

            return RequestDisconnectionInternal(a, b);
        }

        /// <summary>
        /// Chapter links are tried before behavior links here, the reverse of the connect order.
        /// Each helper gives false unless its container types match.
        /// </summary>
        private static bool RequestDisconnectionInternal(IConnection a, IConnection b)
        {
            if (_externalGraphConnectionHandler?.CanHandle(a, b) == true)
                return _externalGraphConnectionHandler.Disconnect(a, b);

            if (TryDisconnectChapter(a, b))
                return true;

            if (TryDisconnectChapterFromStart(a, b))
                return true;

            if (TryDisconnectChapterFromEnd(a, b))
                return true;

            if (TryDisconnectStepSubGraphAndEffect(a, b))
                return true;

            if (TryDisconnectCauseAndEffect(a, b))
                return true;

            if (TryDisconnectEffectAndEffect(a, b))
                return true;
            return false;
        }

        /// <summary>
        /// Mirrors TryConnectChapters. A missing link gives false, and both the Inputs and Outputs
        /// lists are updated so they stay symmetrical.
        /// </summary>
        private static bool TryDisconnectChapter(IConnection a, IConnection b)
        {
            if ((a.Container as BindableChapter)?.Target == null) return false;
            if ((b.Container as BindableChapter)?.Target == null) return false;

            (BindableChapter xAsChapter, BindableChapter yAsChapter) = (a.Container as BindableChapter, b.Container as BindableChapter);
            (IList<Chapter> targetsx, IList<Chapter> targetsy) = (a.IsInput ? xAsChapter.Target.Inputs : xAsChapter.Target.Outputs, a.IsInput ? yAsChapter.Target.Outputs : yAsChapter.Target.Inputs);

            if (!targetsx.Contains(yAsChapter.Target)) return false;

            targetsx.Remove(yAsChapter.Target);
            targetsy.Remove(xAsChapter.Target);

            xAsChapter.Poll();
            yAsChapter.Poll();
            return true;
        }

        /// <summary>
        /// The inner check always returns false, so both orders run and the request then goes on to
        /// the later helpers.
        /// </summary>
        static bool TryDisconnectChapterFromStart(IConnection a, IConnection b)
        {
            if (OneWayConnectChapterStart(a, b)) return true;
            if (OneWayConnectChapterStart(b, a)) return true;
            return false;


            static bool OneWayConnectChapterStart(IConnection x, IConnection y)
            {
                if ((x.Container as BindableChapter)?.Target == null) return false;
                if (!((y.Container) is ChapterStart)) return false;

                BindableChapter xAsChapter = x.Container as BindableChapter;

                // A book always starts at its first chapter, so the start link cannot be removed;
                // it moves only when another chapter is connected to Start. Removing and polling
                // puts back the link the drag took away, and the request reports that nothing was
                // disconnected.
                xAsChapter.Input.Remove(UILists.ChapterStartConnectable.Output);
                xAsChapter.Poll();
                return false;
            }
        }

        /// <summary>
        /// Removal needs the chapter to be in the first loaded book's end list; otherwise false
        /// lets the later helpers try.
        /// </summary>
        static bool TryDisconnectChapterFromEnd(IConnection a, IConnection b)
        {
            if (OneWayConnectChapterEnd(a, b)) return true;
            if (OneWayConnectChapterEnd(b, a)) return true;
            return false;


            static bool OneWayConnectChapterEnd(IConnection x, IConnection y)
            {
                if ((x.Container as BindableChapter)?.Target == null) return false;
                if (!((y.Container) is ChapterEnd)) return false;

                BindableBook book = UILists.LoadedBooks[0];
                BindableChapter xAsChapter = x.Container as BindableChapter;
                if (!book.Target.ChaptersEnd.Contains(xAsChapter.Target)) return false;

                book.Target.ChaptersEnd.Remove(xAsChapter.Target);

                xAsChapter.Poll();
                return true;
            }
        }

        /// <summary>
        /// Tries both orders, using the same slot lookup as the connect case so the matching
        /// registration is removed.
        /// </summary>
        static bool TryDisconnectCauseAndEffect(IConnection a, IConnection b)
        {
            if (OneWayCauseEffect(a, b)) return true;
            if (OneWayCauseEffect(b, a)) return true;
            return false;


            static bool OneWayCauseEffect(IConnection x, IConnection y)
            {
                if ((x.Container as BindableCause)?.Target == null) return false;
                if ((y.Container as BindableEffect)?.Target == null) return false;

                (BindableCause xAsCause, BindableEffect yAsEffect) = (x.Container as BindableCause, y.Container as BindableEffect);
                int multiConnectionIndex = xAsCause.Connections.IndexOf(x);
                xAsCause.Target.Unregister(yAsEffect.Target, multiConnectionIndex);
                // The cause's connections are pulled again after Unregister.
                xAsCause.PullConnections();
                return true;
            }
        }

        /// <summary>
        /// Same input/output rule as the connect case: the effect that owns the output side
        /// unregisters the other one at its own connector index.
        /// </summary>
        static bool TryDisconnectEffectAndEffect(IConnection a, IConnection b)
        {
            if (a.IsInput == b.IsInput) return false;

            if ((a.Container as BindableEffect)?.Target == null) return false;
            if ((b.Container as BindableEffect)?.Target == null) return false;

            (BindableEffect xAsEffect, BindableEffect yAsEffect) = (a.Container as BindableEffect, b.Container as BindableEffect);
            if (b.IsInput)
            {
                int multiConnectionIndex = xAsEffect.Connections.IndexOf(a);
                xAsEffect.Target.Unregister(yAsEffect.Target, multiConnectionIndex);
            }

            else
            {
                int multiConnectionIndex = yAsEffect.Connections.IndexOf(b);
                yAsEffect.Target.Unregister(xAsEffect.Target, multiConnectionIndex);
            }

            return true;
        }

        /// <summary>
        /// Tries both orders, so either end can be the sub-graph.
        /// </summary>
        static bool TryConnectStepSubGraphAndEffect(IConnection a, IConnection b)
        {
            if (OneWayConnect(a, b)) return true;
            if (OneWayConnect(b, a)) return true;
            return false;

            static bool OneWayConnect(IConnection x, IConnection y)
            {
                if ((x.Container as BindableStepSubGraph)?.Target == null) return false;
                if ((y.Container as BindableEffect)?.Target == null) return false;

                (BindableStepSubGraph subGraph, BindableEffect effect) = (x.Container as BindableStepSubGraph, y.Container as BindableEffect);
                // A sub-graph with no chapter cannot hold a boundary link, and a connector missing
                // from the sub-graph's list gives index -1 and is refused.
                if (subGraph.Target.Chapter == null) return false;
                int connectionIndex = subGraph.Connections.IndexOf(x);
                if (connectionIndex < 0) return false;
                // The link is stored on the chapter, keyed by the sub-graph's Guid, the connector
                // index and the effect instance Guid. When the chapter refuses it, false passes
                // the pair on to the cause-effect helper.
                if (!subGraph.Target.Chapter.AddStepBoundaryConnection(subGraph.Target.Guid, connectionIndex, effect.Target.GuidInstance)) return false;

                subGraph.Poll();
                effect.Poll();
                return true;
            }
        }

        /// <summary>
        /// Undoes TryConnectStepSubGraphAndEffect using the same key. A link the chapter cannot
        /// remove gives false, and the later helpers are tried.
        /// </summary>
        static bool TryDisconnectStepSubGraphAndEffect(IConnection a, IConnection b)
        {
            if (OneWayDisconnect(a, b)) return true;
            if (OneWayDisconnect(b, a)) return true;
            return false;

            static bool OneWayDisconnect(IConnection x, IConnection y)
            {
                if ((x.Container as BindableStepSubGraph)?.Target == null) return false;
                if ((y.Container as BindableEffect)?.Target == null) return false;

                (BindableStepSubGraph subGraph, BindableEffect effect) = (x.Container as BindableStepSubGraph, y.Container as BindableEffect);
                if (subGraph.Target.Chapter == null) return false;
                int connectionIndex = subGraph.Connections.IndexOf(x);
                if (connectionIndex < 0) return false;
                if (!subGraph.Target.Chapter.RemoveStepBoundaryConnection(subGraph.Target.Guid, connectionIndex, effect.Target.GuidInstance)) return false;

                // Both wrappers are polled only after the chapter confirms that the link was
                // removed.
                subGraph.Poll();
                effect.Poll();
                return true;
            }
        }
    }
}
