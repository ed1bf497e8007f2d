/*
 * Maps parameter wrappers to the UI control prefab that should edit them. When the singleton
 * initializes, the serialized lists are turned into two lookup tables: one keyed by the concrete
 * control component type, one keyed by the value type a default control wraps. Callers can pin a
 * specific control type to a single wrapper instance with SetUIControlOverride. GetUIControlPrefab
 * then resolves a prefab by checking, in order, that override, the fixed-ratio Vector2 case, the
 * per-type default and finally the fallback prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ParamControls;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    [CreateAssetMenu]
    public class ParamControlPrefabRefs : SingletonScriptableObject<ParamControlPrefabRefs>
    {
        /// <summary>
        /// Only entries in this list feed the wrapped-type default table; a second prefab for the
        /// same wrapped type is rejected with an error and the first one stays the default.
        /// </summary>
        [Tooltip("There should only be one prefab per wrapped type in this list.")]
        [SerializeField] private List<ParamControl> defaultControls = new List<ParamControl>();
        /// <summary>
        /// Registered only by control type, so these prefabs can be chosen through
        /// SetUIControlOverride but are never picked as a default.
        /// </summary>
        [SerializeField] private List<ParamControl> alternateControls = new List<ParamControl>();
        [SerializeField] private ParamControl _fixedRatioVector2Control;
        [SerializeField] private ParamControl fallbackObjectControl;

        private readonly Dictionary<Type, ParamControl> controlTypeToPrefab =
            new Dictionary<Type, ParamControl>();
        private readonly Dictionary<Type, ParamControl> wrappedTypeToDefaultPrefab =
            new Dictionary<Type, ParamControl>();
        /// <summary>
        /// Keyed by the wrapper instance itself, not its type, so two wrappers of the same value
        /// type can use different controls.
        /// </summary>
        private readonly Dictionary<IWrappedType, ParamControl> overrides =
            new Dictionary<IWrappedType, ParamControl>();

        /// <summary>
        /// Logs an error and stores nothing when TControl is not the component type of any prefab
        /// in either list; a second call for the same instance keeps the first override.
        /// </summary>
        public void SetUIControlOverride<TControl>(IWrappedType instance)
            where TControl : ParamControl
        {
            if (!controlTypeToPrefab.ContainsKey(typeof(TControl))) {
                Debug.LogError("You are tyring to set an override using the ParamControl type " +
                    $"{typeof(TControl)}. But this type does not have a prefab registered.");
                return;
            }

            if (!overrides.TryAdd(instance, controlTypeToPrefab[typeof(TControl)])) {
                Debug.LogError($"You are tyring to set a second {nameof(ParamControl)} override on an instance of " +
                    $"type {nameof(IWrappedType)} with wrapped type {instance.WrappedType}. " +
                    $"There should be at most one {nameof(ParamControl)} override for each instance of type {nameof(IWrappedType)}");

            }
        }

        public ParamControl GetUIControlPrefab(IWrappedType instance)
        {
            if (instance is null) {
                return null;
            }

            if (overrides.TryGetValue(instance, out ParamControl prefabOverride)) {
                return prefabOverride;
            }

            // Used only when the instance opts into a fixed ratio, wraps a Vector2 and the
            // dedicated prefab is assigned; otherwise resolution falls through to the normal
            // defaults.
            if (instance is IHaveFixedRatio && instance.WrappedType == typeof(Vector2)
                && _fixedRatioVector2Control) {
                return _fixedRatioVector2Control;
            }

            // All enum types share one default entry: a wrapper of any enum type is looked up
            // under typeof(Enum) rather than under its own type.
            Type lookupType = typeof(Enum).IsAssignableFrom(instance.WrappedType) ? typeof(Enum) : instance.WrappedType;

            if (wrappedTypeToDefaultPrefab.TryGetValue(lookupType, out ParamControl defaultPrefab)) {
                return defaultPrefab;
            }
            // Reached for any wrapped type without a default entry; this may itself be null if no
            // fallback prefab is assigned.
            return fallbackObjectControl;
        }
public void RemoveUIControlOverride(IWrappedType instance)
{
    overrides.Remove(instance);
}
protected override void Init()
{
    CreateDictionaries();
}



        void CreateDictionaries()
        {
            controlTypeToPrefab.Clear();
            wrappedTypeToDefaultPrefab.Clear();
            // Overrides are cleared as well, so re-initializing discards every override set at
            // runtime.
            overrides.Clear();

            // Null slots in the serialized lists are skipped. Default controls go into both tables
            // so they can also be named in an override.
            foreach (ParamControl control in defaultControls) {
                if (control) {
                    AddToPrefabDict(control);
                    AddToDefaultControlDict(control);
                }
            }
            foreach (ParamControl control in alternateControls) {
                if (control) {
                    AddToPrefabDict(control);
                }
            }
        }

        void AddToPrefabDict(ParamControl control)
        {
            if (!controlTypeToPrefab.TryAdd(control.GetType(), control)) {
                Debug.LogError($"You are trying to add a second prefab for {nameof(ParamControl)} type {control.GetType()}. " +
                        $" There should be at most one prefab for each {nameof(ParamControl)} type." +
                        " Did you drag and drop the correct component on the prefab GameObject?");
            }
        }

        void AddToDefaultControlDict(ParamControl control)
        {
            if (!wrappedTypeToDefaultPrefab.TryAdd(control.WrappedType, control)) {
                Debug.LogError($"You are trying to set a second prefab as the default for wrapped type {control.WrappedType}. " +
                        "There should be at most one prefab set as the default for a wrapped type.");
            }
        }
    }
}
