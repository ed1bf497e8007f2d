// The param control prefabs and the ParamControlPrefabRefs asset listing them: one control per
// wrapped type by default (a label, and the inputs of its type), the alternates reached through
// overrides, the fixed-ratio Vector2 control and the fallback object control.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.ParamControls;
using SparkGroupControl = ValdeDor.Common.Utilities.UI.ParamControls.SparkGroup.SparkGroupControl;
using SparkGroupsControl = ValdeDor.Common.Utilities.UI.ParamControls.SparkGroup.SparkGroupsControl;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using ValdeDor.Start.Scenes;
using Object = UnityEngine.Object;

namespace ValdeDor.Start.Prefabs.Panels
{
    /// <summary>
    /// Builds the ParamControlPrefabRefs asset in memory. Every control prefab starts from Frame,
    /// gets its fields through PanelUi.Wire, and has its child rects stretched by Fit, except the
    /// two spark group prefabs.
    /// </summary>
    public static class ParamControls
    {
        public static Object Refs()
        {
            // The asset is created at runtime and never saved, so its name is set by hand to the
            // name it is registered under.
            var refs = ScriptableObject.CreateInstance<ParamControlPrefabRefs>();
            refs.name = "ParamControlPrefabRefs";
            // Each Control or Converter call builds a separate GameObject, so each entry is its
            // own prefab. The tuple arguments hand a row prefab to the field of that name on the
            // control.
            var defaults = new List<ParamControl>
            {
                Control<ActionControl>(), Control<BoolControl>(), Control<Color32RGBControl>(), Control<DynamicEnumControl>(),
                Control<EnumControl>(), Control<FloatTextControl>(), Control<IntegerTextControl>(), Control<StringControl>(),
                Control<KeyValueListControl>(("keyValueInputPrefab", Row<KeyValueInput>("Key Value Input"))),
                Control<ObjectControl>(), Control<Scale2DTextControl>(), Control<Scale3DTextControl>(),
                Control<SettingsControl>(),
                Control<SparkGroupsControl>(("sparkGroupKeyValueInputPrefab", SparkGroupRow())),
                SparkGroup(),
                Control<StringListControl>(("_rowPrefab", Row<StringListRow>("String List Row"))),
                Control<Vector2TextControl>(), Control<Vector3TextControl>(), Control<Vector4TextControl>(),
                Control<RotationControl>(), Control<ChapterPtrControl>(), Control<PortalControl>(), Control<SparkFilterControl>(),
                Control<SparkControl>(), Control<DatumControl>(),
                Converter<BookControl, DynamicEnumControl>(), Converter<MapControl, DynamicEnumControl>(),
                Converter<PositionTextControl, Vector3TextControl>(), Converter<QuaternionEulerTextControl, Vector3TextControl>()
            };
            var alternates = new List<ParamControl>
            {
                Control<LabelControl>(), Control<ExpandableTextInputControl>(), Control<FloatSliderControl>(),
                Control<SettingsEnabledControl>(), Control<SparkPtrAutoCompleteControl>()
            };
            // Both lists are assigned by field name, so a renamed serialized field on
            // ParamControlPrefabRefs would break these calls.
            Ui.Set(refs, "defaultControls", defaults);
            Ui.Set(refs, "alternateControls", alternates);
            // This is a second Vector2TextControl built by a fresh call, not the instance in the
            // defaults list.
            Ui.Set(refs, "_fixedRatioVector2Control", Control<Vector2TextControl>());
            // This is the ObjectControl instance already in the defaults list. Find returns the
            // first match, and the list holds one ObjectControl.
            Ui.Set(refs, "fallbackObjectControl", defaults.Find(c => c is ObjectControl));
            return refs;
        }

        /// <summary>
        /// The frame is anchored to the parent's top edge and stretched across it. With a sizeDelta
        /// of (0, 30), its width equals the parent's width and its height is 30.
        /// </summary>
        static GameObject Frame(string name)
        {
            GameObject go = PanelUi.Prefab(name, typeof(CanvasGroup), typeof(LayoutElement));
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.sizeDelta = new Vector2(0, 30);
            return go;
        }

        static T Control<T>(params (string field, object value)[] given) where T : ParamControl
        {
            GameObject go = Frame(typeof(T).Name);
            // AddComponent also adds the type's RequireComponent dependencies. That is how a
            // TextDropdown can already be present for the check below.
            T control = PanelUi.Wire(go.AddComponent<T>(), given);
            // The dropdown controls' TextDropdown (their RequireComponent) wraps a dropdown of its own.
            if (go.GetComponent<TextDropdown>() is TextDropdown dropdown)
                PanelUi.Wire(dropdown);
            return Fit(control);
        }

        /// <summary>The control's parts take the size of its row, so none lies over the sockets above and below it in a node.</summary>
        static T Fit<T>(T control) where T : ParamControl
        {
            // Passing true includes inactive children. The control's own transform is among the
            // results and is skipped, so the frame keeps its 30-high, top-anchored rect.
            foreach (RectTransform part in control.GetComponentsInChildren<RectTransform>(true))
                if (part != control.transform)
                    PanelUi.Stretch(part.gameObject);
            return control;
        }

        /// <summary>A converter over the control of the other type on the same object, sharing its label.</summary>
        static TConverter Converter<TConverter, TInner>() where TConverter : ParamControl where TInner : ParamControl
        {
            GameObject go = Frame(typeof(TConverter).Name);
            // The inner control is added and wired first, so its label field holds a value that
            // the converter can take.
            var inner = PanelUi.Wire(go.AddComponent<TInner>());
            // The field is found by reflection with public and non-public flags. If TInner has no
            // such field, ?. yields null and the converter is wired without a label.
            object label = typeof(ParamControl).Assembly.GetType(typeof(TInner).FullName)
                .GetField("displayNameComponent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.FlattenHierarchy)?.GetValue(inner);
            return Fit(label == null ? PanelUi.Wire(go.AddComponent<TConverter>()) : PanelUi.Wire(go.AddComponent<TConverter>(), ("displayNameComponent", label)));
        }

        /// <summary>
        /// Row prefabs get a horizontal layout and no Fit, so their parts keep their own sizes.
        /// </summary>
        static T Row<T>(string name) where T : Component => PanelUi.Wire(PanelUi.Prefab(name, typeof(HorizontalLayoutGroup)).AddComponent<T>());

        static SparkGroupKeyValueInput SparkGroupRow()
        {
            GameObject row = PanelUi.Prefab("Spark Group Input", typeof(HorizontalLayoutGroup));
            TMP_Dropdown template = Ui.Dropdown(row.transform, "Dropdown Template");
            // The template is kept inactive in the prefab, so it does not show as a visible
            // dropdown in the row.
            template.gameObject.SetActive(false);
            // ValueInputs starts as an empty list rather than whatever Wire would put there.
            return PanelUi.Wire(row.AddComponent<SparkGroupKeyValueInput>(),
                ("ValueInputs", new List<TMP_Dropdown>()), ("_dropdownTemplate", template.gameObject));
        }

        static SparkGroupControl SparkGroup()
        {
            GameObject go = Frame(nameof(SparkGroupControl));
            TMP_Dropdown template = Ui.Dropdown(go.transform, "Dropdown Template");
            template.gameObject.SetActive(false);
            return PanelUi.Wire(go.AddComponent<SparkGroupControl>(), ("_dropDownTemplate", template.gameObject));
        }
    }
}
