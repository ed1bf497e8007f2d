// Stand-in for the mouse and the native file dialog of the machine the player runs on (no display
// here): the device's UI commands press, drag and scroll a pointer over an object's rect, dispatched
// through ExecuteEvents as Unity's UI input module does, type into input fields, pick dropdown
// entries, and queue answers for the next native file dialog.
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Host
{
    public static partial class Device
    {
        static readonly Queue<string> s_FileAnswers = new Queue<string>();
        static PointerEventData s_Pointer;

        static partial void AddPointerCommands(Dictionary<string, Func<string, string>> commands)
        {
            commands["click"] = Click;
            commands["type"] = Type;
            commands["submit"] = Submit;
            commands["select"] = SelectOption;
            commands["drag"] = Drag;
            commands["scroll"] = Scroll;
            commands["file"] = arg =>
            {
                s_FileAnswers.Enqueue(Unquote(arg));
                return "";
            };
        }

        /// <summary>The answer to the next native file dialog (a path; empty for cancel), or null if none was given.</summary>
        public static string TakeFileAnswer() => s_FileAnswers.Count > 0 ? s_FileAnswers.Dequeue() : null;

        #region arguments

        static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        /// <summary>PATH, then the rest: a quoted PATH, else the longest leading words naming an object.</summary>
        static (GameObject go, string path, string rest) SplitPath(string arg)
        {
            arg = arg.Trim();
            if (arg.StartsWith("\""))
            {
                int end = arg.IndexOf('"', 1);
                if (end > 0)
                {
                    string quoted = arg.Substring(1, end - 1);
                    return (Find(quoted), quoted, arg.Substring(end + 1).TrimStart());
                }
            }

            for (int cut = arg.Length; cut > 0; cut = arg.LastIndexOf(' ', cut - 1))
            {
                string path = arg.Substring(0, cut).TrimEnd();
                GameObject go = Find(path);
                if (go != null)
                    return (go, path, cut < arg.Length ? arg.Substring(cut + 1) : "");
                if (cut == 0)
                    break;
            }

            int space = arg.IndexOf(' ');
            return (null, space < 0 ? arg : arg.Substring(0, space), space < 0 ? "" : arg.Substring(space + 1));
        }

        /// <summary>PATH followed by numbers (taken from the end, so the path may hold spaces).</summary>
        static bool SplitNumbers(string arg, int count, out string path, out float[] numbers)
        {
            numbers = new float[count];
            string[] words = arg.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            path = null;
            if (words.Length <= count)
                return false;
            for (int i = 0; i < count; i++)
            {
                if (!float.TryParse(words[words.Length - count + i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    return false;
            }

            path = Unquote(string.Join(" ", words, 0, words.Length - count));
            return true;
        }

        #endregion

        #region pointer

        /// <summary>Whether a real pointer could act on the object: its selectable interactable, no canvas group blocking it.</summary>
        static bool Interactable(GameObject go)
        {
            Selectable selectable = go.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable())
                return false;
            return CanvasGroup.Allows(go, false) && CanvasGroup.Allows(go, true);
        }

        static BaseRaycaster RaycasterOf(GameObject go)
        {
            foreach (BaseRaycaster r in go.GetComponentsInParent<BaseRaycaster>())
            {
                if (r.isActiveAndEnabled)
                    return r;
            }

            return null;
        }

        /// <summary>The screen point at the centre of the object's rect (or its position).</summary>
        static Vector2 ScreenCentre(GameObject go)
        {
            BaseRaycaster raycaster = RaycasterOf(go);
            Camera cam = raycaster != null ? raycaster.eventCamera : null;
            Vector3 world = go.transform is RectTransform rt ? rt.TransformPoint(rt.rect.center) : go.transform.position;
            return RectTransformUtility.WorldToScreenPoint(cam, world);
        }

        static PointerEventData Pointer()
        {
            if (s_Pointer == null)
                s_Pointer = new PointerEventData(EventSystem.current) { pointerId = -1 };
            s_Pointer.Reset();
            s_Pointer.button = PointerEventData.InputButton.Left;
            s_Pointer.scrollDelta = Vector2.zero;
            return s_Pointer;
        }

        /// <summary>The topmost object the raycasters hit at a screen point.</summary>
        static RaycastResult RaycastAt(Vector2 position)
        {
            var hits = new List<RaycastResult>();
            EventSystem system = EventSystem.current;
            var data = new PointerEventData(system) { position = position };
            if (system != null)
                system.RaycastAll(data, hits);
            return hits.Count > 0 ? hits[0] : default;
        }

        /// <summary>Moves the pointer: over the given object (or what lies under the point), with exit and enter events and move events.</summary>
        static void MoveTo(PointerEventData ped, Vector2 position, GameObject over)
        {
            ped.delta = position - ped.position;
            ped.position = position;
            EventSystem.PointerPosition = position;
            // When the command names the object, the hit is built from that object without a
            // raycast. It then gets the enter, press and release events even where another object
            // covers its centre, whereas Unity's input module gives them to whatever its raycast
            // finds on top.
            RaycastResult hit = over != null
                ? new RaycastResult { gameObject = over, module = RaycasterOf(over), screenPosition = position }
                : RaycastAt(position);
            ped.pointerCurrentRaycast = hit;
            HandleExitAndEnter(ped, hit.gameObject);
            if (ped.IsPointerMoving())
            {
                foreach (GameObject hovered in ped.hovered.ToArray())
                    ExecuteEvents.Execute(hovered, ped, ExecuteEvents.pointerMoveHandler);
            }
        }

        static GameObject CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null)
                return null;
            for (Transform t = a.transform; t != null; t = t.parent)
            {
                if (b.transform.IsChildOf(t))
                    return t.gameObject;
            }

            return null;
        }

        static void HandleExitAndEnter(PointerEventData ped, GameObject newEnter)
        {
            if (newEnter == null || ped.pointerEnter == null)
            {
                foreach (GameObject hovered in ped.hovered.ToArray())
                    ExecuteEvents.Execute(hovered, ped, ExecuteEvents.pointerExitHandler);
                ped.hovered.Clear();
                if (newEnter == null)
                {
                    ped.pointerEnter = null;
                    return;
                }
            }

            if (ped.pointerEnter == newEnter && newEnter != null)
                return;
            GameObject commonRoot = CommonRoot(ped.pointerEnter, newEnter);
            if (ped.pointerEnter != null)
            {
                for (Transform t = ped.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t)
                        break;
                    ExecuteEvents.Execute(t.gameObject, ped, ExecuteEvents.pointerExitHandler);
                    ped.hovered.Remove(t.gameObject);
                }
            }

            ped.pointerEnter = newEnter;
            for (Transform t = newEnter.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, ped, ExecuteEvents.pointerEnterHandler);
                ped.hovered.Add(t.gameObject);
            }
        }

        static void Press(PointerEventData ped, GameObject go)
        {
            ped.eligibleForClick = true;
            ped.delta = Vector2.zero;
            ped.dragging = false;
            ped.useDragThreshold = true;
            ped.pressPosition = ped.position;
            ped.pointerPressRaycast = ped.pointerCurrentRaycast;
            EventSystem system = EventSystem.current;
            if (system != null && ExecuteEvents.GetEventHandler<ISelectHandler>(go) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null, ped);
            GameObject pressed = ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerDownHandler);
            GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (pressed == null)
                pressed = click;
            // Every press counts as a single click here. Unity's input module raises clickCount
            // when the same object is pressed again within 0.3 seconds, so these commands never
            // make a double click.
            ped.clickCount = 1;
            ped.clickTime = Time.unscaledTime;
            ped.pointerPress = pressed;
            ped.rawPointerPress = go;
            ped.pointerClick = click;
            ped.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
            if (ped.pointerDrag != null)
                ExecuteEvents.Execute(ped.pointerDrag, ped, ExecuteEvents.initializePotentialDrag);
        }

        static void DragStep(PointerEventData ped)
        {
            if (ped.pointerDrag == null)
                return;
            if (!ped.dragging)
            {
                int threshold = EventSystem.current != null ? EventSystem.current.pixelDragThreshold : 10;
                if (!ped.useDragThreshold || (ped.pressPosition - ped.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(ped.pointerDrag, ped, ExecuteEvents.beginDragHandler);
                    ped.dragging = true;
                }
            }

            if (!ped.dragging)
                return;
            if (ped.pointerPress != ped.pointerDrag)
            {
                ExecuteEvents.Execute(ped.pointerPress, ped, ExecuteEvents.pointerUpHandler);
                ped.eligibleForClick = false;
                ped.pointerPress = null;
                ped.rawPointerPress = null;
            }

            ExecuteEvents.Execute(ped.pointerDrag, ped, ExecuteEvents.dragHandler);
        }

        static void Release(PointerEventData ped)
        {
            GameObject over = ped.pointerCurrentRaycast.gameObject;
            ExecuteEvents.Execute(ped.pointerPress, ped, ExecuteEvents.pointerUpHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (ped.pointerClick != null && ped.pointerClick == clickHandler && ped.eligibleForClick)
                ExecuteEvents.Execute(ped.pointerClick, ped, ExecuteEvents.pointerClickHandler);
            else if (ped.dragging && ped.pointerDrag != null)
                ExecuteEvents.ExecuteHierarchy(over, ped, ExecuteEvents.dropHandler);
            ped.eligibleForClick = false;
            ped.pointerPress = null;
            ped.rawPointerPress = null;
            ped.pointerClick = null;
            if (ped.pointerDrag != null && ped.dragging)
                ExecuteEvents.Execute(ped.pointerDrag, ped, ExecuteEvents.endDragHandler);
            ped.dragging = false;
            ped.pointerDrag = null;
        }

        /// <summary>A left click at the centre of the object: enter, down, up, click.</summary>
        static void ClickObject(GameObject go)
        {
            PointerEventData ped = Pointer();
            MoveTo(ped, ScreenCentre(go), go);
            Press(ped, go);
            Release(ped);
        }

        static string Check(string command, GameObject go, string path)
        {
            if (go == null)
                return $"{command}: no object {path}\n";
            if (!Interactable(go))
                return $"{command}: {path} is not interactable\n";
            return null;
        }

        #endregion

        #region commands

        /// <summary>click PATH: a left click on the object.</summary>
        static string Click(string arg)
        {
            string path = Unquote(arg);
            GameObject go = Find(path);
            string error = Check("click", go, path);
            if (error != null)
                return error;
            if (ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) == null && ExecuteEvents.GetEventHandler<IPointerDownHandler>(go) == null &&
                ExecuteEvents.GetEventHandler<IPointerUpHandler>(go) == null)
                return $"click: {path} takes no clicks\n";
            ClickObject(go);
            return "";
        }

        /// <summary>type PATH TEXT: clicks the input field (giving it focus; its text is selected, so typing replaces it), then types TEXT.</summary>
        static string Type(string arg)
        {
            (GameObject go, string path, string rest) = SplitPath(arg);
            string error = Check("type", go, path);
            if (error != null)
                return error;
            string text = Unquote(rest);
            TMP_InputField tmp = go.GetComponentInParent<TMP_InputField>() ?? go.GetComponentInChildren<TMP_InputField>();
            InputField legacy = tmp == null ? go.GetComponentInParent<InputField>() ?? go.GetComponentInChildren<InputField>() : null;
            Selectable field = tmp != null ? tmp : legacy;
            if (field == null)
                return $"type: {path} is not an input field\n";
            if (!field.IsInteractable() || tmp != null && tmp.readOnly || legacy != null && legacy.readOnly)
                return $"type: {path} is not interactable\n";
            if (tmp != null)
            {
                if (!tmp.isFocused)
                    ClickObject(tmp.gameObject);
                tmp.TypeText(text);
            }
            else
            {
                if (!legacy.isFocused)
                    ClickObject(legacy.gameObject);
                legacy.TypeText(text);
            }

            return "";
        }

        /// <summary>submit PATH: Enter in an input field (ends the edit), else the submit event (a button's click, a toggle's flip).</summary>
        static string Submit(string arg)
        {
            string path = Unquote(arg);
            GameObject go = Find(path);
            string error = Check("submit", go, path);
            if (error != null)
                return error;
            TMP_InputField tmp = go.GetComponentInParent<TMP_InputField>();
            InputField legacy = go.GetComponentInParent<InputField>();
            if (tmp != null)
            {
                tmp.SubmitText();
                return "";
            }

            if (legacy != null)
            {
                legacy.SubmitText();
                return "";
            }

            GameObject handler = ExecuteEvents.GetEventHandler<ISubmitHandler>(go);
            if (handler == null)
                return $"submit: {path} takes no submit\n";
            EventSystem system = EventSystem.current;
            if (system != null && handler.GetComponent<Selectable>() != null && system.currentSelectedGameObject != handler)
                system.SetSelectedGameObject(handler);
            ExecuteEvents.Execute(handler, new BaseEventData(system), ExecuteEvents.submitHandler);
            return "";
        }

        /// <summary>
        /// select PATH INDEX: opens the dropdown with a click and clicks the item at INDEX. A dropdown whose
        /// list cannot open (no template) takes the value as the item would give it.
        /// </summary>
        static string SelectOption(string arg)
        {
            if (!SplitNumbers(arg, 1, out string path, out float[] numbers))
                return "select: usage: select PATH INDEX\n";
            GameObject go = Find(path);
            string error = Check("select", go, path);
            if (error != null)
                return error;
            TMP_Dropdown dropdown = go.GetComponentInParent<TMP_Dropdown>();
            if (dropdown == null)
                return $"select: {path} is not a dropdown\n";
            int index = (int)numbers[0];
            if (index < 0 || index >= dropdown.options.Count)
                return $"select: {path} has no option {index}\n";
            if (!dropdown.IsExpanded)
                ClickObject(dropdown.gameObject);
            if (dropdown.IsExpanded && index < dropdown.Items.Count && dropdown.Items[index] != null && dropdown.Items[index].toggle != null)
            {
                Toggle item = dropdown.Items[index].toggle;
                if (!item.IsInteractable())
                    return $"select: option {index} of {path} is not interactable\n";
                ClickObject(item.gameObject);
            }
            else
                dropdown.value = index;

            return "";
        }

        /// <summary>
        /// drag PATH DX DY [left|right|middle]: presses the button (left if none is named) at the object's centre,
        /// moves by DX,DY screen pixels in steps, releases there.
        /// </summary>
        static string Drag(string arg)
        {
            arg = arg.TrimEnd();
            int space = arg.LastIndexOf(' ');
            string name = space < 0 ? "" : arg.Substring(space + 1).ToLowerInvariant();
            PointerEventData.InputButton button = name == "right" ? PointerEventData.InputButton.Right
                : name == "middle" ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left;
            if (name == "left" || name == "right" || name == "middle")
                arg = arg.Substring(0, space);
            if (!SplitNumbers(arg, 2, out string path, out float[] d))
                return "drag: usage: drag PATH DX DY [left|right|middle]\n";
            GameObject go = Find(path);
            string error = Check("drag", go, path);
            if (error != null)
                return error;
            if (ExecuteEvents.GetEventHandler<IDragHandler>(go) == null && ExecuteEvents.GetEventHandler<IBeginDragHandler>(go) == null)
                return $"drag: {path} takes no drag\n";
            PointerEventData ped = Pointer();
            ped.button = button;
            Vector2 start = ScreenCentre(go), delta = new Vector2(d[0], d[1]);
            MoveTo(ped, start, go);
            Press(ped, go);
            // A real drag sends events on every frame in which the pointer moves. Here the motion
            // is cut into one step per 10 pixels, at least 1 and at most 10. A delta of (30, 40)
            // is 50 pixels, so it takes 5 steps of (6, 8), while a 300-pixel drag still takes only
            // 10 steps of 30.
            int steps = Mathf.Clamp(Mathf.CeilToInt(delta.magnitude / 10f), 1, 10);
            for (int i = 1; i <= steps; i++)
            {
                MoveTo(ped, start + delta * i / steps, null);
                DragStep(ped);
            }

            Release(ped);
            return "";
        }

        /// <summary>scroll PATH DY: the wheel over the object (DY up is positive).</summary>
        static string Scroll(string arg)
        {
            if (!SplitNumbers(arg, 1, out string path, out float[] d))
                return "scroll: usage: scroll PATH DY\n";
            GameObject go = Find(path);
            string error = Check("scroll", go, path);
            if (error != null)
                return error;
            GameObject handler = ExecuteEvents.GetEventHandler<IScrollHandler>(go);
            if (handler == null)
                return $"scroll: {path} takes no scroll\n";
            PointerEventData ped = Pointer();
            MoveTo(ped, ScreenCentre(go), go);
            ped.scrollDelta = new Vector2(0f, d[0]);
            ExecuteEvents.ExecuteHierarchy(handler, ped, ExecuteEvents.scrollHandler);
            ped.scrollDelta = Vector2.zero;
            return "";
        }

        #endregion
    }
}
