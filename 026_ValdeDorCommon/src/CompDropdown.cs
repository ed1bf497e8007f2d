using ValdeDor.Builder.UI;
using ValdeDor.Common.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common
{
    using Assets.Types.Sparks.Elements.Common;

    /// <summary>
    /// CompDropdown is a component EA sparks use to create drop down list controls.<br/>
    /// It wraps the V4 SparkDropdownComponent control as a convenient spark component.<br/>
    /// The CompDropdown interface mimics that of the Unity UGUI Dropdown component.<br/>
    /// <br/>
    /// Typical usage:<br/>
    /// <br/>
    /// <code>
    /// var compDrop = gameObject.GetComponent&lt;CompDropdown&gt;() ?? gameObject.AddComponent&lt;CompDropdown&gt;();<br/>
    /// <br/>
    /// compDrop.AddOptions(new[] { "Green", "Yellow", "Red" });<br/>
    /// compDrop.OnOptionChanged += itemIndex =&gt;<br/>
    /// {<br/>
    /// ---MyThreadManager.Dispatcher.RunMainThread(() =&gt;<br/>
    /// --- {<br/>
    /// ---- colorRenderer.material.color = itemIndex == 0 ? Color.green : itemIndex == 1 ? Color.yellow : Color.red;<br/>
    /// --- });<br/>
    /// ---};<br/>
    /// </code>
    /// </summary>
    public class CompDropdown : MonoBehaviour, IPointerClickHandler
    {
        // Make this public so that EA sparks can attach event handlers.
        public Action<int> OnOptionChanged;

        /// <summary>
        /// Created lazily by EnsureInitialized, so every public member calls that first; Awake may
        /// not have run yet when a caller reaches them.
        /// </summary>
        CompDropdownController _dropdownController;

        /// <summary>
        /// Options is a lists of strings that displayed in the drop-down list.<br/>
        /// Typically, the user selects one of the options from the drop-down list.<br/>
        /// </summary>
        public List<string> Options
        {
            get
            {
                EnsureInitialized();
                return _dropdownController.Options;
            }
        }
        /// <summary>
        /// FontTextComponents is the array of text components used to display the drop down options.
        /// </summary>
        public TMPro.TMP_Text[] FontTextComponents
        {
            get
            {
                EnsureInitialized();
                return _dropdownController.FontTextComponents;
            }
        }

        void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Idempotent: the controller prefab is instantiated once under this transform, and later
        /// calls return at once.
        /// </summary>
        void EnsureInitialized()
        {
            if (_dropdownController != null)
                return;

            _dropdownController = Instantiate(Resources.Load<CompDropdownController>("UI/UIElements/SparkDropdownComponent"), transform);
            _dropdownController.transform.position = Vector3.zero;
            _dropdownController.transform.localPosition = Vector3.zero;
            _dropdownController.transform.rotation = Quaternion.identity;

            _dropdownController.OnOptionChanged += HandleDropdownIndexChanged;

            // The prefab's size is read before its anchors are stretched, because after stretching
            // its rect follows the parent instead.
            var prefabRectTrans = _dropdownController.GetComponent<RectTransform>();
            var prefabSize = prefabRectTrans.rect.size;
            // Stretch the prefab to fill this object with zero offsets, then give this object the
            // prefab's original size, so it occupies the area the prefab was designed for.
            prefabRectTrans.anchorMin = Vector2.zero;
            prefabRectTrans.anchorMax = Vector2.one;
            prefabRectTrans.offsetMax = Vector2.zero;
            prefabRectTrans.offsetMin = Vector2.zero;
            prefabRectTrans.pivot = new Vector2(0.5f, 0.5f);

            // The parent is this component's own transform, since the prefab was instantiated
            // under it.
            var selfRectTrans = _dropdownController.transform.parent.GetComponent<RectTransform>();
            selfRectTrans.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, prefabSize.x);
            selfRectTrans.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, prefabSize.y);
        }

        public void AddOption(string text)
        {
            EnsureInitialized();
            _dropdownController.AddOption(text);
        }

        public void OnFontSizeChanged(Trait<bool>.OnValueChangedStruct val)
        {
            EnsureInitialized();
            _dropdownController.RefreshFontSettings();
        }

        public void OnFontSizeChanged(Trait<float>.OnValueChangedStruct val)
        {
            EnsureInitialized();
            _dropdownController.RefreshFontSettings();
        }

        /// <summary>
        /// check every frame while active list is visible for certain events to hide the active list
        /// </summary>
        IEnumerator CoActiveGameObjectChecker()
        {
            // Runs once per frame while the list is shown; any break falls through to hiding the
            // list.
            while (_dropdownController.IsDropdownListVisible())
            {
                // if something else got focus hide the display list
                var activeGO = EventSystem.current.currentSelectedGameObject;

                // Nothing selected, for example after a click on empty space, counts as losing
                // focus.
                if (activeGO == null)
                    break;

                // the method EventSystem.current.currentSelectedGameObject returns the go of the "item or button" that was clicked
                // therefore adding the check so make sure the item is showing the active sparks
                if (StateData.Instance.CurrentState == Constants.SystemState.Authoring && activeGO.name.Contains("MapExplorer"))
                {
                    yield return null;
                } 
                else
                {
                    // Selection of this object or any descendant, such as a list item, keeps the
                    // list open; anything else closes it.
                    if (activeGO != gameObject && !activeGO.transform.IsChildOf(transform))
                        break;

                    yield return null;
                }
            }

            // hide the display list
            _dropdownController.ShowDropdown(false);
        }

        void HandleDropdownIndexChanged(int selectedIndex)
        {
            OnOptionChanged?.Invoke(selectedIndex);
        }

        /// <summary>
        /// Replaces all options and selects the first without raising OnOptionChanged; an empty
        /// array still calls SelectOption with index 0.
        /// </summary>
        public void PopulateDropdown(string[] options)
        {
            EnsureInitialized();
            _dropdownController.ClearOptions();
            foreach (var option in options)
            {
                _dropdownController.AddOption(option);
            }
            SelectOption(0, true);
        }

        public void SelectOption(int index, bool invokeWithoutNotify = false)
        {
            EnsureInitialized();
            _dropdownController.SelectOption(index, invokeWithoutNotify);
        }

        public void SetBackgroundColor(Color color)
        {
            EnsureInitialized();
            _dropdownController.SetBackgroundColor(color);
        }

        /// <summary>
        /// Standard Unity UI event callback.<br/>
        /// Summoned when this begins being clicked.<br/>
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            EnsureInitialized();
            // Ignoring clicks while open prevents starting a second checker coroutine.
            if (_dropdownController.IsDropdownListVisible())
                return;

            _dropdownController.ShowDropdown(true);

            // Selecting this object first matters: the checker stops at once if the current
            // selection is null or lies outside this hierarchy.
            EventSystem.current.SetSelectedGameObject(gameObject);
            
            StartCoroutine(CoActiveGameObjectChecker());
        }

        public void ClearOptions()
        {
            EnsureInitialized();
            _dropdownController.ClearOptions();
        }

        /// <summary>
        /// Removes the first occurrence in a the list of Options of this item<br/>
        /// The value of the Dropdown may change as well. In Script, this is done is response to https://docs.unity3d.com/ScriptReference/Dropdown.OptionData.html OptionDataremoved the option data set by its index.
        /// </summary>
        public void RemoveOption(string value)
        {
            EnsureInitialized();
            _dropdownController.RemoveOption(value);
        }

        /// <summary>
        /// Options are added one at a time in array order; each call goes through AddOption, so
        /// initialization still happens.
        /// </summary>
        public void AddOptions(string[] options)
        {
            foreach (var option in options)
            {
                AddOption(option);
            }
        }
        
        /// <summary>
        /// Each value is removed by its first occurrence, so duplicates in the array remove that
        /// many matching entries.
        /// </summary>
        public void RemoveOptions(string[] options)
        {
            foreach (var option in options)
            {
                RemoveOption(option);
            }
        }
        
        /// <summary>
        /// Updates the first occurrence in a the list of Options of this item<br/>
        /// The value of the Dropdown may change as well. In Script, this is done is response to https://docs.unity3d.com/ScriptReference/Dropdown.OptionData.html OptionDataupdated the option data set by its index.
        /// </summary>
        public void UpdateOption(string oldItem, string newItem)
        {
            EnsureInitialized();
            _dropdownController.UpdateOption(oldItem, newItem);
        }

        public void UpdateOption(int index, string item)
        {
            EnsureInitialized();
            _dropdownController.UpdateOption(index, item);
        }
        
        /// <summary>
        /// Will swap the locations of the entries and if the entry updates the dropdown it will update to the new index
        /// </summary>
        public void SwapOptions(int index1, int index2)
        {
            EnsureInitialized();
            _dropdownController.SwapOptions(index1, index2);
        }
    }
}
