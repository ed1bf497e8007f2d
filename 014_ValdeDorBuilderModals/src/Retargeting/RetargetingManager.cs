/*
 * Handles behavior retargeting and subgraph export and import for the builder UI. Start hooks
 * selection, play-mode and open-subgraph changes so that CheckOnSelectedOrSubgraphChanged keeps
 * the retarget button, export button and dropdown item current. Retargeting opens a
 * RetargetingDialog listing the chosen behaviors, and on submit passes the chosen spark map to
 * RetargetingUtilities. Export turns a subgraph into JSON with each spark GUID swapped for a
 * numbered placeholder marker and writes it asynchronously. Import reads that JSON, asks the user
 * to map each marker to a loaded spark, and then rebuilds the subgraph, its behaviors, edges,
 * groups and comments with undo records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Builder.Modals.Retargeting.DataStructures;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Builder.Utilities.Retargeting;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.Files;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modals.Retargeting
{
    /// <summary>
    /// Unity component whose buttons, dropdown, subgraph manager and graph are assigned through the
    /// serialized fields; CheckOnSelectedOrSubgraphChanged uses all of them once it is subscribed.
    /// </summary>
    public class RetargetingManager : MonoBehaviour
    {
        private const string RetargetingDialogStyleName = "RetargetingDialog";

        [SerializeField]
        private Button retargetButton = null;

        [SerializeField]
        private Button subgraphExportButton = null;

        [SerializeField]
        private ValdeDor.Common.UI.DropdownMenu behaviorDropdownMenu;

        [SerializeField]
        private SubGraphManager subGraphManager = null;

        [SerializeField]
        private BehaviorGraph behaviorGraph = null;

        private void Start()
        {
            // The event subscriptions are made only when a retarget button is assigned, while
            // OnDestroy removes them either way.
            if (retargetButton)
            {
                AssetCache.Instance.SelectedBehaviors.CollectionChanged += OnSelectedBehaviorsOnCollectionChanged;
                StateData.Instance.OnPlayModeChanged += OnPlayModeChanged;

                // Register subgraph things to do the export button interactability testing
                UIData.Instance.SelectedElements.CollectionChanged += OnSelectedBehaviorsOnCollectionChanged;
                subGraphManager.SubGraphChanged += CheckOnSelectedOrSubgraphChanged;

                // Passing nulls is fine because the handler ignores both arguments; this sets the
                // initial button state before any event fires.
                OnSelectedBehaviorsOnCollectionChanged(null, null);
            }
        }

        private void OnDestroy()
        {
            StateData.Instance.OnPlayModeChanged -= OnPlayModeChanged;
            AssetCache.Instance.SelectedBehaviors.CollectionChanged -= OnSelectedBehaviorsOnCollectionChanged;
            UIData.Instance.SelectedElements.CollectionChanged -= OnSelectedBehaviorsOnCollectionChanged;
            // The subgraph manager is null-checked here, but the singleton collections above are
            // not.
            if (subGraphManager != null)
            {
                subGraphManager.SubGraphChanged -= CheckOnSelectedOrSubgraphChanged;
            }
        }

        private void OnSelectedBehaviorsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            CheckOnSelectedOrSubgraphChanged();
        }

        private void OnPlayModeChanged(object sender, bool isOn)
        {
            CheckOnSelectedOrSubgraphChanged();
        }

        private void CheckOnSelectedOrSubgraphChanged()
        {
            // Retargeting is allowed only outside play mode and when either behaviors or graph
            // elements are selected. For example, with play mode off, zero behaviors and two
            // selected elements, the button is enabled.
            retargetButton.interactable = !StateData.Instance.PlayModeActive
                                          && (AssetCache.Instance.SelectedBehaviors.Count != 0 || UIData.Instance.SelectedElements.Count != 0);

            // Export ignores play mode. It needs an open subgraph or any selected element, and
            // dropdown item index 1 is enabled or disabled to match the export button.
            var hasMarkableBehavior = (subGraphManager.OpenSubGraph != null) || UIData.Instance.SelectedElements.Count != 0;
            subgraphExportButton.interactable = hasMarkableBehavior;
            if (hasMarkableBehavior)
            {
                behaviorDropdownMenu.EnableItem(1);
            }
            else
            {
                behaviorDropdownMenu.DisableItem(1);
            }
        }

        // Calls to RetargetManager begin from this call
        public void RetargetSelected()
        {
            ClearableObservableCollection<IBehavior> behaviors = AssetCache.Instance.SelectedBehaviors;
            // The subgraph path is taken only when no behaviors are selected but elements are. In
            // every other case, including both counts being zero, the behavior path runs.
            if (behaviors.Count == 0 && UIData.Instance.SelectedElements.Count > 0)
            {
                RetargetSubgraph();
            }
            else
            {
                // ToList takes a copy, so the list still holds the behaviors after
                // OnRetargetSubmit clears SelectedBehaviors before retargeting.
                RetargetBehaviors(behaviors.ToList());
            }
        }

        private void RetargetBehaviors(IEnumerable<IBehavior> behaviors)
        {
            // ShowDialog picks the dialog by style name, and the cast yields null when the created
            // dialog is not a RetargetingDialog.
            var retargetingDialog = ModalDialogManager.Instance.ShowDialog("Retarget Behaviors", null, null, RetargetingDialogStyleName) as RetargetingDialog;
            if (retargetingDialog == null)
            {
                LogUtility.LogError($"Couldn't create dialog of type {nameof(RetargetingDialog)}.");
                return;
            }
            
            // Modifiers are hidden from the dialog only. The submit handler still passes the full
            // list, modifiers included, to the retargeting step.
            retargetingDialog.Setup(behaviors.Where(x => x is not Modifier));
            retargetingDialog.OnRetargetSubmit += sparkRetargetingGuidToString =>
            {
                // OpenSubGraph is read when the user submits, not when the dialog opens, and the
                // retargeted behaviors are selected afterwards.
                OnRetargetSubmit(behaviors, sparkRetargetingGuidToString, subGraphManager.OpenSubGraph, true);
            };
        }

        /// <summary>
        /// The subgraph is fixed when the dialog opens and nothing is selected afterwards. The
        /// behaviors argument is a lazy projection of the subgraph's list, so it is enumerated
        /// again at submit time.
        /// </summary>
        private void RetargetSubgraphBehaviors(IEnumerable<IBehavior> behaviors, SubGraph subgraphTargeted)
        {
            var retargetingDialog = ModalDialogManager.Instance.ShowDialog($"Retarget Subgraph {subgraphTargeted.Name}", null, null, RetargetingDialogStyleName) as RetargetingDialog;
            if (retargetingDialog == null)
            {
                LogUtility.LogError($"Couldn't create dialog of type {nameof(RetargetingDialog)}.");
                return;
            }
            
            retargetingDialog.Setup(behaviors.Where(x => x is not Modifier));
            retargetingDialog.OnRetargetSubmit += sparkRetargetingGuidToString =>
            {
                OnRetargetSubmit(behaviors, sparkRetargetingGuidToString, subgraphTargeted, false);
            };
        }

        private void OnRetargetSubmit(IEnumerable<IBehavior> behaviors, Dictionary<Guid, Guid> sparkRetargetingMap, SubGraph subgraphTargeted, bool selectAfter)
        {
            // The current behavior selection is cleared before retargeting, so it does not hold
            // behaviors that the retarget replaces.
            AssetCache.Instance.SelectedBehaviors.Clear();
            RetargetingUtilities.RetargetBehaviorsWithNewSparks(behaviors, sparkRetargetingMap, subgraphTargeted, selectAfter);
        }
        
        public void RetargetSubgraph()
        {
            // The selection is copied and then cleared. Each selected SubGraphElement opens its
            // own dialog, and GUIDs with no live element or of another element type are skipped.
            List<Guid> selectedObjects = UIData.Instance.SelectedElements.ToList();
            UIData.Instance.SelectedElements.Clear();

            foreach (Guid eGuid in selectedObjects)
            {
                if (UIData.Instance.LiveElements.TryGetValue(eGuid, out IUIElement uie))
                {
                    if (uie is SubGraphElement sG)
                    {
                        SubGraph subGraph = sG.Target;
                        RetargetSubgraphBehaviors(subGraph.Behaviors.Select(x => x.Target), subGraph);
                    }
                }
            }
        }

        private SerializedContainedSubgraph SerializeSubgraphWithPlaceholders(SubGraph subGraph)
        {
            // ToList is needed because entries whose Target is null are removed from the live
            // subgraph while the loop runs. Exporting therefore changes the open subgraph as well
            // as the file.
            foreach (BehaviorUI behaviorUi in subGraph.Behaviors.Where(x=>x.Target == null).ToList())
            {
                subGraph.Behaviors.Remove(behaviorUi);
            }
            
            SerializedContainedSubgraph subgraphSerialized = ConstructSerializedSubgraph(subGraph);
            
            // The map goes from spark GUID to marker, and the counter is shared with
            // SetPlaceholderParams so markers stay unique across behaviors and parameter
            // references. For example, behavior A on spark S1 with a pointer to S2 gets [0], its
            // parameter gets [1], and a later behavior B on S1 reuses [0].
            Dictionary<Guid, string> sparkGuidToPlaceholderMarker = new Dictionary<Guid, string>();
            int placeholderCounter = 0;
            foreach (SerializedContainedBehavior behavior in subgraphSerialized.Behaviors)
            {
                if (sparkGuidToPlaceholderMarker.TryGetValue(behavior.Target.GuidInstance, out string placeholderMarker))
                {
                    behavior.SparkIdentifier = placeholderMarker;
                    SetPlaceholderParams(subgraphSerialized, behavior, ref placeholderCounter, ref sparkGuidToPlaceholderMarker);
                }
                else
                {
                    placeholderMarker = $"$PlaceholderID[{placeholderCounter++}]";
                    behavior.SparkIdentifier = placeholderMarker;
                    // Each new marker is listed once in Placeholders with a display name
                    // (NameInstance for sparks) and the target's runtime type. The import dialog
                    // later receives this list.
                    subgraphSerialized.Placeholders.Add(
                        new SparkPlaceholder(placeholderMarker, behavior.Target is Spark spark ? spark.NameInstance : behavior.Target.Name, behavior.Target.GetType()));
                    SetPlaceholderParams(subgraphSerialized, behavior, ref placeholderCounter, ref sparkGuidToPlaceholderMarker);
                    sparkGuidToPlaceholderMarker[behavior.Target.GuidInstance] = placeholderMarker;
                }
            }
            // Every existing UI group that has at least one member matching a serialized
            // behavior's GuidInstance is copied whole.
            subgraphSerialized.Groups = UIData.Instance.Groups.Values.Where(x => x.elementGuids.Any(x => subgraphSerialized.Behaviors.Any(y => y.GuidInstance == x))).ToArray();
            return subgraphSerialized;
        }
        
        /// <summary>
        /// Only parameters that already carry a non-null marker and hold a SparkPtr are rewritten.
        /// A pointer to a spark that is not in LoadedSparks is left unchanged.
        /// </summary>
        private void SetPlaceholderParams(SerializedContainedSubgraph containedSubgraph, SerializedContainedBehavior behavior, ref int placeholderCounter,ref Dictionary<Guid,string> sparkGuidToPlaceholderMarker)
        {
            foreach (SerializedContainedParam ptrParamContained in behavior.Params.Where(x => x.PlaceholderMarker != null))
            {
                Param param = ptrParamContained.Target;
                if (param is Param<SparkPtr> ptrParam)
                {
                    Spark spark = AssetCache.Instance.LoadedSparks.FirstOrDefault(x => x.GuidInstance == ptrParam.Value.Guid);
                    if (spark != null)
                    {
                        if (sparkGuidToPlaceholderMarker.TryGetValue(spark.GuidInstance, out string placeholderMarker))
                        {
                            ptrParamContained.PlaceholderMarker = placeholderMarker;
                            // The GUID's string form in the parameter JSON is replaced by the
                            // marker. RebuildSubgraph reverses this with the GUID the user picks.
                            ptrParamContained.Json = ptrParamContained.Json.Replace(ptrParam.Value.Guid.ToString(), ptrParamContained.PlaceholderMarker);
                        }
                        else
                        {
                            placeholderMarker = $"$PlaceholderID[{placeholderCounter++}]";
                            ptrParamContained.PlaceholderMarker = placeholderMarker;
                            ptrParamContained.Json = ptrParamContained.Json.Replace(ptrParam.Value.Guid.ToString(), ptrParamContained.PlaceholderMarker);
                            containedSubgraph.Placeholders.Add(
                                new SparkPlaceholder(placeholderMarker, spark.NameInstance, spark.GetType()));
                            // The key is the pointer's GUID, which equals spark.GuidInstance
                            // because the spark was found by that value.
                            sparkGuidToPlaceholderMarker[ptrParam.Value.Guid] = placeholderMarker;
                        }
                    }
                }
            }
        }
        
        public void ExportSelectedSubgraph()
        {
            // Only selected elements that are subgraph elements are kept, and each is replaced by
            // the SubGraph it targets.
            var selectedSubgraphs = UIData.Instance.SelectedElements
                .Select(eGuid => UIData.Instance.LiveElements[eGuid])
                .OfType<SubGraphElement>()
                .Select(x => x.Target)
                .ToList();

            // When no subgraph element is selected, the export falls back to the open subgraph,
            // and it does nothing if none is open.
            if (selectedSubgraphs.Count == 0)
            {
                if (subGraphManager.OpenSubGraph == null)
                {
                    return;
                }

                selectedSubgraphs.Add(subGraphManager.OpenSubGraph);
            }

            foreach(SubGraph selected in selectedSubgraphs)
            {
                if (selected == null)
                {
                    return;
                }

                // Serialization removes null-target behavior entries from the live subgraph before
                // writing.
                SerializedContainedSubgraph subgraphContained = SerializeSubgraphWithPlaceholders(selected);

                string json = subgraphContained.ToJson();

                // The subgraph folder is created first, so the save browser can start there.
                if (!Directory.Exists(FileLocations.Subgraphs))
                {
                    Directory.CreateDirectory(FileLocations.Subgraphs);
                }

                // An empty path means the user cancelled. That returns from the method, so any
                // remaining selected subgraphs are not offered.
                string selectedPath = FileBrowser.SaveFile(FileLocations.Subgraphs, "Export Subgraph", selected.Name, FileExtensions.Subgraph);
                if (string.IsNullOrEmpty(selectedPath))
                {
                    return;
                }

                // The write runs as a Task. The coroutine shows a loading dialog until the task
                // finishes and logs the exception if it faulted, and each exported subgraph starts
                // its own coroutine.
                Task task = File.WriteAllTextAsync(selectedPath, json);
                StartCoroutine(ShowLoadingIndicatorWhileProcessing(task));
            }
        }

        public void ImportSubgraph()
        {
            FileBrowser.OpenFile(FileLocations.Subgraphs, "Import Subgraph", false, FileExtensions.Filters(FileExtensions.FileExtensionKind.Subgraph), 
                filePath =>
                {
                    // An empty path from the browser callback is treated as a cancel.
                    if (string.IsNullOrEmpty(filePath))
                    {
                        return;
                    }
                    // The selected path is resolved to an existing subgraph file before the
                    // asynchronous read starts.
                    filePath = FileExtensions.ResolveExistingFile(filePath, FileExtensions.FileExtensionKind.Subgraph);

                    Task<string> task = File.ReadAllTextAsync(filePath);
                    StartCoroutine(ShowLoadingIndicatorWhileProcessingThenRead(task, filePath));

                });
        }

        private void OnSubgraphJsonRead(string jsonString, string filePath)
        {
            // Deserialization failures are both logged and shown to the user, together with the
            // rejection kind and context that TryDeserialize returns.
            if (!SubgraphSerializer.TryDeserialize(jsonString, out SerializedContainedSubgraph subgraphContained, out string errorMessage, out ContentRejectionKind rejection, out string context))
            {
                LogUtility.LogError($"Failed to import subgraph. {errorMessage}");
                PackageRejectionReporter.ShowSubgraphFailure(rejection, filePath, context);
                return;
            }

            var retargetingDialog = ModalDialogManager.Instance.ShowDialog(null, null, null, RetargetingDialogStyleName) as RetargetingDialog;

            // The dialog lists the file's placeholders. On submit it returns a map from each
            // marker string to a chosen spark GUID, which RebuildSubgraph consumes.
            retargetingDialog.Setup(subgraphContained.Placeholders);
            retargetingDialog.OnPlaceholderRetargetSubmit += remapping =>
            {
                RebuildSubgraph(subgraphContained, remapping);
            };
        }
        
        // Create the subgraph from the jsonData, ramp it up for the draw ui
        private void RebuildSubgraph(SerializedContainedSubgraph subgraphContained, Dictionary<string, Guid> remapping)
        {
            var subgraph = new SubGraph
            {
                Position = subgraphContained.Position,
                Name = subgraphContained.Name,
                Guid = Guid.NewGuid()
            };
            
            BuilderUIUtility.RecordCreation(subgraph);
            ChapterUI chapterUI = UIData.Instance.GetOrCreateChapterUI(AssetCache.Instance.SelectedChapter);
            ObjectGraphUtility.Connect(chapterUI, subgraph);

            // Rebuilding runs in two passes. The first creates every instance, and the second sets
            // parameters and edges, because an edge may point to an effect later in the list.
            // effectMap is keyed by the serialized GuidInstance, not the new instance GUID.
            var effectMap = new Dictionary<Guid, Effect>();
            var behaviorInstanceMap = new Dictionary<SerializedContainedBehavior, Cause>();
            foreach (SerializedContainedBehavior behavior in subgraphContained.Behaviors)
            {
                string replacedSparkID = behavior.SparkIdentifier;

                // A behavior is skipped if its marker was not remapped, its spark is not loaded,
                // or no definition matches. The second pass then skips it through
                // behaviorInstanceMap.
                if (!remapping.TryGetValue(replacedSparkID, out Guid sparkId))
                {
                    Debug.LogError($"Couldn't remap placeholder {replacedSparkID} for behavior {behavior.Name}:{behavior.GuidInstance}");
                    continue;
                }

                Spark spark = AssetCache.Instance.LoadedSparks.FirstOrDefault(x => x.GuidInstance == sparkId);
                if(spark == null)
                {
                    Debug.LogWarning($"Replaced Spark with GUID {sparkId} couldn't be found.");
                    continue;
                }

                Type behaviorType = GetBehaviorType(behavior, spark);
                if (behaviorType == null)
                {
                    Debug.LogWarning($"Behavior of type {behavior.Type} couldn't be found.");
                    continue;
                }

                Cause behaviorInstance;
                //Don't remove this, it adds them to the spark instance
                if (typeof(Effect).IsAssignableFrom(behaviorType))
                {
                    // Effects are stored as Cause as well. They go into the spark's
                    // EffectInstances and into effectMap so that edges can target them, while
                    // causes are added only to CauseInstances.
                    behaviorInstance = Effect.CreateInstance(behaviorType, spark, behavior.Name);
                    var effect = behaviorInstance as Effect;
                    spark.EffectInstances.Add(effect);
                    effectMap[behavior.GuidInstance] = effect;
                }
                else
                {
                    behaviorInstance = Cause.CreateInstance(behaviorType, spark, behavior.Name);
                    spark.CauseInstances.Add(behaviorInstance);
                }
                behaviorInstanceMap[behavior] = behaviorInstance;
                // Each instance gets a UI node connected under the new subgraph.
                var behaviorUi = UIData.Instance.GetOrCreateBehaviorUI(behaviorInstance);
                ObjectGraphUtility.Connect(subgraph, behaviorUi);
            }

            // after all behaviors are populated, we can hook up edges with ease
            foreach (SerializedContainedBehavior behavior in subgraphContained.Behaviors)
            {
                if (!behaviorInstanceMap.TryGetValue(behavior, out Cause behaviorInstance))
                {
                    LogUtility.LogWarning($"Behavior of type {behavior.Type} couldn't be found.");
                    continue;
                }
                
                // Serialized parameters are matched to instance parameters by Label, and a label
                // with no match is skipped through the null-conditional call.
                Param[] behaviorParams = behaviorInstance.GetParams();
                foreach (SerializedContainedParam paramContained in behavior.Params)
                {
                    Param paramInstance = behaviorParams.FirstOrDefault(x => x.Label == paramContained.Label);
                    if(!string.IsNullOrEmpty(paramContained.PlaceholderMarker) && remapping.TryGetValue(paramContained.PlaceholderMarker, out Guid id))
                    {
                        // The marker in the parameter JSON is swapped back to the string form of
                        // the GUID the user chose, reversing the export step.
                        paramContained.Json = paramContained.Json.Replace(paramContained.PlaceholderMarker, id.ToString());
                    }
                    paramInstance?.FromJson(paramContained.Json);
                }

                // Effects holds one list of effect GUIDs per output index, and missing outputs are
                // added one at a time. For example, if three outputs were serialized and the
                // instance has one, outputs are added at i=1 and i=2, giving three.
                for (int i = 0; i < behavior.Effects.Count; i++)
                {
                    IEnumerable<Guid> effectGuids = behavior.Effects[i];
                    if (behaviorInstance.Outputs.Count < i + 1)
                    {
                        // Since we are storing per behavior, our links can differ on count.
                        behaviorInstance.AddOutput();
                    }

                    foreach (Guid guid in effectGuids)
                    {
                        // Targets with no created effect are logged and skipped; these are effects
                        // not in the file or skipped in the first pass.
                        if (!effectMap.TryGetValue(guid, out Effect effect))
                        {
                            LogUtility.LogWarning($"Failed to find effect in subgraph with Guid {guid}");
                            continue;
                        }
                        // We store the order since that matters for effect triggering
                        behaviorInstance.Register(effect,i);
                    }
                }

                // Positions are stored under the new instance GUID, using the saved layout.
                UIData.Instance.Positions.Values[behaviorInstance.GuidInstance] = behavior.Position;
            }

            // Each group is recreated under a new group GUID. Only members that match an imported
            // effect are kept, translated to the new effect's GUID.
            foreach (var uiGroup in subgraphContained.Groups)
            {
                var guids = uiGroup.elementGuids.ToArray();
                var elementGuids = new HashSet<Guid>();

                for (int i = 0; i < guids.Length; i++)
                {
                    var contiguousGuid = guids[i];
                    if (effectMap.TryGetValue(contiguousGuid, out var effectInstance))
                    {
                        elementGuids.Add(effectInstance.GuidInstance);
                    }
                }

                var newGroup = UIGroup.NewGroup();
                newGroup.elementGuids = elementGuids;
                newGroup.name = uiGroup.name;
                newGroup.Color = uiGroup.Color;

                UIData.Instance.Groups.Add(newGroup.guid, newGroup);
            }

            // Each comment gets a fresh GUID, is connected to both the subgraph and the chapter
            // UI, and records its own undo change.
            foreach (SerializableContainedComment comment in subgraphContained.Comments)
            {
                var newComment = new Comment
                {
                    Guid = Guid.NewGuid(),
                    Position = comment.Position,
                    Value = comment.Value
                };

                ObjectGraphUtility.Connect(subgraph, newComment);
                UIData.Instance.Positions.Values[newComment.Guid] = newComment.Position;

                ObjectGraphUtility.Connect(chapterUI, newComment);
                var commentCreateCommand = new CommentCreateCommand(newComment);
                UndoManager.RecordChange("Create Comment", commentCreateCommand);

            }


            // The recorded undo changes are submitted as a group, and then the behavior graph is
            // marked dirty.
            UndoManager.SubmitGroup();
            behaviorGraph.SetDirty();
        }

        // Maps a behavior in the files to a behavior in the Code/SparkManager to create
        private Type GetBehaviorType(SerializedContainedBehavior behaviorContained, Spark sparkTied)
        {
            // Cause definitions are searched before effect definitions, and the first match wins.
            // A match needs the type's GuidAttribute GUID to equal GuidDefinition, and when Item2
            // is null the name check always passes because it compares the saved name with itself.
            var first = sparkTied.CauseDefinitions.Where(cause =>
            {
                Type type = cause.Item1;
                string name = cause.Item2 ?? behaviorContained.Name; //If no name behavior name will be the static name
                GuidAttribute.TryGet(type, out Guid guid);
                return guid == behaviorContained.GuidDefinition && name == behaviorContained.Name;
            }).ToArray();

            if (first.Length != 0)
            {
                return first.First().Item1;
            }

            var firstEffect = sparkTied.EffectDefinitions.Where(cause =>
            {
                Type type = cause.Item1;
                string name = cause.Item2 ?? behaviorContained.Name; //If no name behavior name will be the static name
                GuidAttribute.TryGet(type, out Guid guid);
                return guid == behaviorContained.GuidDefinition && name == behaviorContained.Name;
            }).ToArray();

            return firstEffect.Length != 0 ? firstEffect.First().Item1 : null;
        }


        /// <summary>
        /// Only the name, position, comments and behaviors are converted here, through explicit
        /// casts. The caller fills in Placeholders and Groups.
        /// </summary>
        public SerializedContainedSubgraph ConstructSerializedSubgraph(SubGraph subGraph)
        {
            return new ()
            {
                Name = subGraph.Name,
                Position = subGraph.Position,
                Comments = subGraph.Comments.Select(x=>(SerializableContainedComment)x).ToArray(),
                Behaviors = subGraph.Behaviors.Select(x=>(SerializedContainedBehavior)x).ToArray()
            };
        }
        
        private static System.Collections.IEnumerator ShowLoadingIndicatorWhileProcessing(Task task)
        {
            ModalDialog dialog = ModalDialogManager.Instance.ShowDialog(null, null, null, "Loading");

            // The coroutine polls once per frame. On failure the task's exception is logged before
            // the loading dialog is closed.
            while (!task.IsCompleted)
            {
                yield return null;
            }

            if (!task.IsCompletedSuccessfully)
            {
                LogUtility.LogException(task.Exception);
            }

            dialog.CloseDialog();
        }

        private System.Collections.IEnumerator ShowLoadingIndicatorWhileProcessingThenRead(Task<string> task, string filePath)
        {
            ModalDialog dialog = ModalDialogManager.Instance.ShowDialog(null, null, null, "Loading");

            while (!task.IsCompleted)
            {
                yield return null;
            }

            // The loading dialog is closed before the result is handled, so the failure report or
            // the retargeting dialog does not open underneath it.
            dialog.CloseDialog();

            if (!task.IsCompletedSuccessfully)
            {
                LogUtility.LogException(task.Exception);
                // Read failures are reported as SubgraphReadFailed, and the coroutine ends without
                // parsing anything.
                PackageRejectionReporter.ShowSubgraphFailure(ContentRejectionKind.SubgraphReadFailed, filePath, "SubgraphReadFailed");
                yield break;
            }

            OnSubgraphJsonRead(task.Result, filePath);
        }
    }
}
