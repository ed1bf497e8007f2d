/*
 * Places objects dropped from the asset browser into the map editor scene. OnBrowserDrop tries the
 * dropped object as an entity, then as a map, then as a preset, and each successful load raises an
 * event instead of placing anything directly. OnEnable subscribes two responders to those events;
 * they validate the payload and call the success handlers. The success handlers raycast the drop
 * position into the scene, move the actors and replace the selection. Initialize must run before
 * any drop is handled, because both success handlers use the stored window. Map drops go out on
 * DropMapForPlacing, which this component does not subscribe to.
 */
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Manager.Event.BrowserDrop;
using ValdeDor.Builder.Modalities.Presets;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.Common.Utilities;
using System.Collections.Generic;
using System.Linq;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using UnityEngine;
using UnityEngine.EventSystems;
using Vector2 = ValdeDor.Common.Framework.Windowing.Generic.Vector2;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal class SparkInstantiateMode : MonoBehaviour, IHandleBrowserDrop
    {
        private MapEditorWindow _mapEditorWindow;
        private EventListenerResponder _sparkDropResponder;
        private EventListenerResponder _presetDropResponder;

        public void Initialize(MapEditorWindow mapEditorWindow)
        {
            _mapEditorWindow = mapEditorWindow;
        }

        private void OnEnable()
        {
            // Spark payloads are accepted only when the dropped object is an Entity or a Config;
            // rejected drops send their errors to HandleResponderActionOnFailure.
            _sparkDropResponder = new EventListenerResponder
            {
                ActionOnSuccess = HandleResponderActionOnSuccess,
                ActionOnFailure = HandleResponderActionOnFailure,
                Validators = new ValidatorBase[]
                {
                    new DefaultBrowserDropValidator<Spark>
                    {
                        Caller = this,
                        ValidPayloadObjectTypes = new List<System.Type>
                        {
                            typeof(Entity),
                            typeof(Config)
                        }
                    }
                }
            };
            // A new responder is created on every enable, and OnDisable removes these same
            // instances, so the add and remove calls stay paired across repeated enable and
            // disable cycles.
            EventManager.AddListener(BuilderEventCatalog.DropEntityForPlacing, _sparkDropResponder);

            _presetDropResponder = new EventListenerResponder
            {
                ActionOnSuccess = HandleResponderPresetActionOnSuccess,
                ActionOnFailure = HandleResponderActionOnFailure,
                Validators = new ValidatorBase[]
                {
                    new DefaultBrowserDropValidator<Preset>
                    {
                        Caller = this,
                        ValidPayloadObjectTypes = new List<System.Type>
                        {
                            typeof(Preset)
                        }
                    }
                }
            };
            EventManager.AddListener(BuilderEventCatalog.PresetDrop, _presetDropResponder);
        }

        private void OnDisable()
        {
            EventManager.RemoveListener(BuilderEventCatalog.DropEntityForPlacing, _sparkDropResponder);
            EventManager.RemoveListener(BuilderEventCatalog.PresetDrop, _presetDropResponder);
        }

        private void HandleResponderActionOnSuccess(object obj)
        {
            if (obj is not OnDropBrowserObjectPayload<Spark> spark) return;

            var droppedSpark = spark.BrowserObjectDropped;
            // When the placement raycast misses, the spark stays where it was loaded and the
            // selection is left unchanged.
            if (!_mapEditorWindow.GetPlacementRaycastHit(spark.MousePosition, new[] { droppedSpark },
                out var Hit))
            {
                return;
            }

            // Only sparks with an altitude trait are moved here; the actor sits at the hit point
            // raised by the trait value. For example, a hit at (4, 2, 7) with altitude 1.5 gives
            // (4, 3.5, 7).
            if (droppedSpark.TryGetTrait<TraitAltitude>(out var traitAltitude))
            {
                droppedSpark.Actor.transform.position = Hit.point + new Vector3(0, traitAltitude.Value, 0);
            }

            // The selection is cleared first so the dropped spark becomes the only selected spark,
            // and the editor window then takes event-system focus.
            AssetCache.Instance.SelectedSparks.Clear();
            SparkSelectionUtility.TryAddSelected(droppedSpark);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_mapEditorWindow.gameObject);
        }

        private void HandleResponderPresetActionOnSuccess(object obj)
        {
            if (obj is not OnDropBrowserObjectPayload<Preset> presetPayload) return;

            var preset = presetPayload.BrowserObjectDropped;
            if (!_mapEditorWindow.GetPlacementRaycastHit(presetPayload.MousePosition, preset.Sparks, out var hit))
            {
                return;
            }

            // Parents are ordered before children because moving a parent shifts its children.
            // Each child is therefore set after its parent, so no later parent move displaces a
            // child that is already placed.
            var processSparks = preset.Sparks.OfType<Entity>()
                .Where(e => e.Actor != null)
                .OrderBy(static e => GetHierarchyDepth(e.Actor.transform))
                .ToList();

            // World positions are captured before anything moves, because moving a parent would
            // change its children's positions before they are read.
            var originalPositions = processSparks.ToDictionary(
                spark => spark,
                spark => spark.Actor.transform.position
            );

            if (processSparks.Count > 0)
            {
                // The lowest entity is aligned to the hit height. For example, original heights 2
                // and 5 with a hit at y 10 give an offset of 8, so the entities end at 10 and 13.
                var minOriginalY = originalPositions.Values.Min(position => position.y);
                var verticalOffset = hit.point.y - minOriginalY;
                foreach (var processSpark in processSparks)
                {
                    var newPosition = originalPositions[processSpark];
                    // Stored relative positions are 2D: relative.x maps to world x and relative.y
                    // maps to world z. Without an entry, the original x and z are treated as an
                    // offset from the hit. For example, an original (3, _, -1) with a hit at (10,
                    // _, 20) gives (13, _, 19).
                    if (preset.PositionData is not null
                        && preset.PositionData.RelativePositions.TryGetValue(processSpark.GuidInstance, out var relativePosition))
                    {
                        newPosition.x = hit.point.x + relativePosition.x;
                        newPosition.z = hit.point.z + relativePosition.y;
                    }
                    else
                    {
                        newPosition.x += hit.point.x;
                        newPosition.z += hit.point.z;
                    }

                    newPosition.y += verticalOffset;
                    processSpark.Actor.transform.position = newPosition;
                }
            }

            // Every spark in the preset is selected, including non-entities and those without
            // actors that were not moved above.
            AssetCache.Instance.SelectedSparks.Clear();
            foreach (var spark in preset.Sparks)
            {
                SparkSelectionUtility.TryAddSelected(spark);
            }
        }

        /// <summary>
        /// Counts parent links up to the root, so a root transform returns 0.
        /// </summary>
        private static int GetHierarchyDepth(Transform transform)
        {
            var depth = 0;
            while (transform.parent != null)
            {
                depth++;
                transform = transform.parent;
            }

            return depth;
        }

        /// <summary>
        /// A payload that is not a string sequence is logged as a single string. A sequence that is
        /// empty, or that holds only null or empty strings, logs nothing; otherwise every entry is
        /// logged, including any empty ones.
        /// </summary>
        private static void HandleResponderActionOnFailure(object errors)
        {
            if (errors is not IEnumerable<string> errorEnumerable)
            {
                Debug.LogError(errors?.ToString());
                return;
            }

            if (errorEnumerable.All(string.IsNullOrEmpty)) return;

            foreach (var error in errorEnumerable)
            {
                LogUtility.LogError(error);
            }
        }

        public void OnBrowserDrop(DropArgs dropArgs)
        {
            if (BrowserUtility.AuthoringDropsBlocked)
            {
                return;
            }

            // Accepts only a Preview whose metadata type name contains "Preset". It returns true
            // as soon as loading starts, whatever the load result, and the event fires later from
            // the callback. The final predicate checks that this component has not been destroyed
            // (Unity's overloaded null check) and that the drop target still exists.
            bool TryLoadPreset(DropArgs args)
            {
                if (args.droppedObject is not Preview previewEntityOrPreset
                    || !previewEntityOrPreset.Metadata.Type.Contains(nameof(Preset)))
                {
                    return false;
                }

                PresetManager.LoadPreset(previewEntityOrPreset.FilePath, preset =>
                {
                    LogUtility.Log("Preset loaded");
                    EventManager.TriggerEvent(BuilderEventCatalog.PresetDrop,
                        new OnDropBrowserObjectPayload<Preset>()
                        {
                            BrowserObjectDropped = preset,
                            ValidComponentHit = dropArgs.droppedOn,
                            MousePosition = (Vector2)dropArgs.mousePosition
                        });
                }, () => this != null && dropArgs.droppedOn != null);
                return true;
            }

            // The && chain short-circuits, so the first loader that accepts the object stops the
            // chain. The warning dialog appears only when the entity, map and preset attempts all
            // decline.
            if (!BrowserUtility.TryLoadSpark<Entity>(dropArgs,
                    spark => EventManager.TriggerEvent(BuilderEventCatalog.DropEntityForPlacing,
                        new OnDropBrowserObjectPayload<Spark>()
                        {
                            BrowserObjectDropped = spark,
                            ValidComponentHit = dropArgs.droppedOn,
                            MousePosition = (Vector2)dropArgs.mousePosition
                        }))
                && !BrowserUtility.TryLoadMap(dropArgs,
                    map => EventManager.TriggerEvent(BuilderEventCatalog.DropMapForPlacing,
                        new OnDropBrowserObjectPayload<Map>()
                        {
                            BrowserObjectDropped = map,
                            ValidComponentHit = dropArgs.droppedOn,
                            MousePosition = (Vector2)dropArgs.mousePosition
                        })
                )
                && !TryLoadPreset(dropArgs)
                )
            {
                // A Preview is named by its metadata display name; any other object is shown
                // through its string conversion in the interpolation.
                var errorMessage =
                    $"Object '{(dropArgs.droppedObject is Preview p ? p.Metadata.Type.GetDisplayName(p.Metadata.Name) : dropArgs.droppedObject)}' is not a valid <b>Entity</b>, <b>Preset</b>, or <b>Map</b>.";
                LogUtility.LogWarning(errorMessage);
                ModalDialogManager.Instance.ShowDialog("Can't Drop There", errorMessage,
                    timeToAutoCloseIfEnabled: ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            }
        }
    }
}
