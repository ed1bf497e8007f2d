// Builds the panels' prefab objects as the prefab files hold them: a panel root with its
// PanelMetadata, and a component's serialized control fields each filled with a child control of
// the field's type (buttons, toggles, sliders, input fields, dropdowns, texts, scroll views, the
// project's own components, wired the same way), named after the field. Prefab references are
// given by the caller.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using PanelMetadata = ValdeDor.Common.Framework.Windowing.Generic.PanelMetadata;
using ValdeDor.Start.Scenes;
using Object = UnityEngine.Object;

namespace ValdeDor.Start.Prefabs
{
    public static class PanelUi
    {
        /// <summary>A panel's root: fills its holder, carries the PanelMetadata the layout finds it by.</summary>
        public static GameObject Root(string realName, string displayName)
        {
            // The RectTransform is given at creation so that Stretch's cast holds. The Image gives
            // the root a graphic, which MapEditor destroys to make room for a RawImage.
            var go = new GameObject(realName, typeof(RectTransform));
            Stretch(go);
            go.AddComponent<Image>();
            var metadata = go.AddComponent<PanelMetadata>();
            metadata.RealName = realName;
            metadata.DisplayName = displayName;
            return go;
        }

        /// <summary>A prefab's root object (not under a canvas), filling its parent once placed.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            // Nothing parents this object, so the stretch anchors only take effect once it is
            // placed under a RectTransform. Components are added in the order given.
            var go = new GameObject(name, typeof(RectTransform));
            Stretch(go);
            foreach (Type type in components)
                go.AddComponent(type);
            return go;
        }

        public static GameObject Stretch(GameObject go)
        {
            // The cast throws an InvalidCastException for an object made without a RectTransform.
            // Only objects created with one are passed here.
            var rect = (RectTransform)go.transform;
            // Anchors at the parent's corners plus a zero size delta make the rect exactly the
            // parent's size. The pivot and anchored position are left unchanged.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return go;
        }

        /// <summary>A child holding the component, its serialized controls wired.</summary>
        public static T Child<T>(Transform parent, string name, params (string field, object value)[] given) where T : Component
        {
            // If the new panel already has a component of type T, it is reused instead of a second
            // one being added.
            GameObject go = Ui.Panel(parent, name);
            return Wire(go.GetComponent<T>() ?? go.AddComponent<T>(), given);
        }

        /// <summary>
        /// Sets the given fields, then fills every serialized object field still empty with a child
        /// control of the field's type named after it. Prefab fields (named so) are left to the caller.
        /// </summary>
        public static T Wire<T>(T component, params (string field, object value)[] given) where T : Component
        {
            // Depth starts at 0. Control counts it up for every generated component it wires in
            // turn.
            Wire(component, 0, given);
            return component;
        }

        static void Wire(Component component, int depth, (string field, object value)[] given)
        {
            // Given values are set first, so the empty-field check below already sees them.
            foreach ((string field, object value) in given)
                Ui.Set(component, field, value);
            foreach (FieldInfo field in SerializedFields(component.GetType()))
            {
                // Unity's != treats a destroyed object as null, so a field holding one is filled
                // again. Any live reference is kept, whether the caller or a field initializer set
                // it.
                if (field.GetValue(component) is Object existing && existing != null)
                    continue;
                // A name containing "prefab" in any case is skipped, such as displayPrefab or
                // _breadcrumbPrefab. So is any field named in given, even when its given value was
                // null.
                if (field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || given.Any(g => g.field == field.Name))
                    continue;
                // The child goes under the component's own object and is named by Nice. For
                // example, field "m_closeButton" gives a Button named "CloseButton" labelled
                // "Close Button".
                object control = Control(field.FieldType, component.transform, Nice(field.Name), depth);
                // Control returns null for types it cannot build, such as a Material or an
                // abstract component. The field then stays empty.
                if (control != null)
                    field.SetValue(component, control);
            }
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            // Walks from the concrete type up through its base types. It stops at MonoBehaviour or
            // at any type in MonoBehaviour's own assembly, whose fields are never touched. Bases
            // from other assemblies, such as UnityEngine.UI, are still walked.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t.Assembly != typeof(MonoBehaviour).Assembly; t = t.BaseType)
            {
                // DeclaredOnly limits each level to its own fields, so every field is yielded once
                // even though the loop visits every base type.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Keeps instance fields that are public or marked [SerializeField], not
                    // readonly, and typed as a UnityEngine.Object. Floats, strings and other plain
                    // data never qualify.
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && typeof(Object).IsAssignableFrom(f.FieldType))
                        yield return f;
                }
            }
        }

        /// <summary>A control of the given type under the parent, as a prefab would hold it; null for what has none.</summary>
        public static object Control(Type type, Transform parent, string name, int depth = 0)
        {
            // The non-component kinds are answered before the Component test below: GameObject,
            // Transform, input actions, sprites and textures.
            if (type == typeof(GameObject))
                return Ui.Panel(parent, name);
            if (type == typeof(Transform) || type == typeof(RectTransform))
                return Ui.Panel(parent, name).transform;
            if (type == typeof(InputActionReference))
                return Action(name);
            if (type == typeof(Sprite))
                return BuilderUi.BlankSprite(name);
            if (type == typeof(Texture2D) || type == typeof(Texture))
                return BuilderUi.Blank(name);
            // Past this point only component types remain. Any other Object type, such as a
            // Material, gets null.
            if (!typeof(Component).IsAssignableFrom(type))
                return null;
            // The specific UI controls are handled before the depth check, so they are built at
            // any nesting depth.
            if (type == typeof(Button))
                return Ui.Button(parent, name, Label(name));
            if (type == typeof(Toggle))
                return Ui.Toggle(parent, name, Label(name));
            if (type == typeof(TMP_InputField))
                return Ui.Input(parent, name);
            if (type == typeof(TMP_Dropdown))
                return Ui.Dropdown(parent, name);
            if (type == typeof(Slider))
                return Slider(parent, name);
            if (type == typeof(TMP_Text) || type == typeof(TextMeshProUGUI))
                return Ui.Label(parent, name);
            // Any ScrollRect subclass goes to Scroll with its own type, which is added in place of
            // a plain ScrollRect.
            if (typeof(ScrollRect).IsAssignableFrom(type))
                return Scroll(parent, name, type);
            // Abstract layout and graphic bases are swapped for concrete types so that
            // AddComponent can create them.
            if (type == typeof(LayoutGroup) || type == typeof(HorizontalOrVerticalLayoutGroup))
                type = typeof(VerticalLayoutGroup);
            if (type == typeof(Graphic) || type == typeof(MaskableGraphic))
                type = typeof(Image);
            // The depth limit ends nesting of generated components, including a component with a
            // field of its own type. Wire at 0 calls Control at 0, which wires at 1, and so on,
            // until Control at depth 4 returns null.
            if (type.IsAbstract || depth > 3)
                return null;
            GameObject go = Ui.Panel(parent, name);
            Component component = go.GetComponent(type) ?? go.AddComponent(type);
            // Only components from outside MonoBehaviour's assembly have their own fields wired in
            // turn.
            if (type.Assembly != typeof(MonoBehaviour).Assembly)
                Wire(component, depth + 1, Array.Empty<(string, object)>());
            return component;
        }

        /// <summary>
        /// The root's Image is the track. The fill sits under Fill Area and the handle under Handle
        /// Slide Area, matching the hierarchy of Unity's default slider.
        /// </summary>
        public static Slider Slider(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>();
            var slider = go.AddComponent<Slider>();
            GameObject fillArea = Ui.Panel(go.transform, "Fill Area");
            slider.fillRect = (RectTransform)Ui.Panel(fillArea.transform, "Fill").transform;
            GameObject handleArea = Ui.Panel(go.transform, "Handle Slide Area");
            GameObject handle = Ui.Panel(handleArea.transform, "Handle");
            handle.AddComponent<Image>();
            slider.handleRect = (RectTransform)handle.transform;
            return slider;
        }

        /// <summary>
        /// Unlike Slider, the scroll view is stretched to fill its parent.
        /// </summary>
        public static ScrollRect Scroll(Transform parent, string name, Type type = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Stretch(go);
            go.AddComponent<Image>();
            // The cast fails for a type that is not a ScrollRect. Control only passes ScrollRect
            // subclasses.
            var scroll = (ScrollRect)go.AddComponent(type ?? typeof(ScrollRect));
            GameObject viewport = Ui.Panel(go.transform, "Viewport");
            // The RectMask2D on the viewport clips the content to the viewport's rect.
            viewport.AddComponent<RectMask2D>();
            GameObject content = Ui.Panel(viewport.transform, "Content");
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            return scroll;
        }

        /// <summary>
        /// The cache is keyed by the cleaned action name and shared by every panel built in the
        /// same run. Two fields asking for "Delete" therefore get the same reference.
        /// </summary>
        static readonly Dictionary<string, InputActionReference> s_Actions = new Dictionary<string, InputActionReference>();
        /// <summary>
        /// The asset is created on first use. Every action lives in its single "Panels" map.
        /// </summary>
        static InputActionAsset s_Asset;

        /// <summary>
        /// A reference to the Builder's input action of that name (its binding the usual key), from
        /// one action asset the panels share.
        /// </summary>
        public static InputActionReference Action(string name, string binding = null)
        {
            // For example, "Delete Input Action" becomes "Delete" and "CopyKey" becomes "Copy".
            // "Key" is removed wherever it appears in the name.
            string key = name.Replace(" ", "").Replace("InputAction", "").Replace("ActionReference", "").Replace("ActionRef", "").Replace("Key", "");
            // A destroyed cached reference counts as missing and is created again.
            if (s_Actions.TryGetValue(key, out InputActionReference reference) && reference != null)
                return reference;
            if (s_Asset == null)
            {
                s_Asset = ScriptableObject.CreateInstance<InputActionAsset>();
                s_Asset.name = "Builder Panels";
                s_Asset.AddActionMap("Panels");
            }

            InputActionMap map = s_Asset.FindActionMap("Panels");
            // An action already in the map is reused. The binding argument only counts when the
            // action is created here.
            InputAction action = map.FindAction(key);
            if (action == null)
            {
                string ctrl = CtrlKey(key);
                // PointerDelta is the only value action; all others are buttons. Names with a Ctrl
                // letter get no simple binding, because the composite below binds them.
                action = map.AddAction(key, key == "PointerDelta" ? InputActionType.Value : InputActionType.Button, ctrl == null ? binding ?? DefaultBinding(key) : null);
                if (ctrl != null)
                    action.AddCompositeBinding("OneModifier").With("Modifier", "<Keyboard>/leftCtrl").With("Binding", "<Keyboard>/" + ctrl);
                else if (key == "NudgeSelection")
                    action.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                        .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            }

            // The action is enabled on every call, so a reference that is handed out always points
            // to an enabled action.
            action.Enable();
            reference = InputActionReference.Create(action);
            s_Actions[key] = reference;
            return reference;
        }

        static string CtrlKey(string key)
        {
            // Matching ignores case. Names without a Ctrl shortcut give null.
            switch (key.ToLowerInvariant())
            {
                case "copy": return "c";
                case "cut": return "x";
                case "paste": return "v";
                case "selectall": return "a";
                default: return null;
            }
        }

        static string DefaultBinding(string key)
        {
            // Used only when the caller passes no binding. Null leaves the action without a simple
            // binding, as happens for NudgeSelection, which gets its arrow composite instead.
            switch (key.ToLowerInvariant())
            {
                case "delete": return "<Keyboard>/delete";
                case "shift": return "<Keyboard>/leftShift";
                case "pointerdelta": return "<Mouse>/delta";
                default: return null;
            }
        }

        /// <summary>A field's name as a child's name: "_buttonStepAdd" gives "ButtonStepAdd".</summary>
        public static string Nice(string field)
        {
            // Leading underscores are removed first, then one "m_" prefix: "_m_title" becomes
            // "title", then "Title".
            string name = field.TrimStart('_');
            if (name.StartsWith("m_"))
                name = name.Substring(2);
            // A name made only of underscores would be empty, so the field name is returned
            // unchanged.
            return name.Length == 0 ? field : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>A field's name as a control's text: "_buttonStepAdd" gives "Button Step Add".</summary>
        public static string Label(string name)
        {
            var text = new System.Text.StringBuilder();
            foreach (char c in Nice(name))
            {
                // A space goes before every capital except the first, so a run of capitals splits
                // letter by letter: "submitURL" gives "Submit U R L".
                if (char.IsUpper(c) && text.Length > 0)
                    text.Append(' ');
                text.Append(c);
            }

            return text.ToString();
        }
    }
}
