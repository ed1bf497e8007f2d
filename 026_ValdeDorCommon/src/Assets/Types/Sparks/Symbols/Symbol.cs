/*
 * Base for sparks placed on a UI canvas: Initialize registers position, size, rotation, scale,
 * sort order and visibility traits plus visibility and highlight effects, and builds a hidden
 * error overlay. Position and size changes are reported through OnTransformUpdated.
 * DisplayErrorMessage swaps the symbol's graphics for the overlay and back.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI.Extensions;
using UnityEngine.UI;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    /// <summary>
    /// Spark that exist in a space
    /// </summary>
    public class Symbol : Spark, ITransformUpdate
    {
        private const string DefaultErrorMessage = "No asset found...";

        public Action<Spark> OnTransformUpdated { get; set; }

        protected TraitPosition _position;
        protected TraitAnonymous<Vector2> _size;
        private TraitRotation1D _rotation;
        private TraitScale1D _scale;
        private TraitScale2D _scale2D;
        protected TraitCanvasSorting _sortOrder;
        protected TraitVisible _isVisibleTrait;

        protected GameObject ErrorDisplay;

        private TMP_Text _errorText;

        [JsonIgnore]
        public bool IsShowingError { get; private set; }

        #region Initialization

        protected override void Initialize()
        {
            ToSprite.ConvertInPlace(Actor);

            _position = new TraitLocalPosition2D(this);
            // Size is read from and written to the actor's RectTransform through GetSize and
            // SetSize.
            _size = new TraitAnonymous<Vector2>("Size", GetSize, SetSize);
            _scale2D = new TraitScale2D(this);
            // The 1D scale trait is hidden and given the 2D one, so only the 2D scale is edited
            // directly.
            _scale = new TraitScale1D(this)
            {
                IsVisible = false,
                traitScale2D = _scale2D
            };
            _rotation = new TraitRotation1D(this);
            _sortOrder = new TraitCanvasSorting(this, 0);
            _isVisibleTrait = new TraitVisible(this);

            AddTrait(typeof(Symbol), _position);
            AddTrait(typeof(Symbol), _size);
            AddTrait(typeof(Symbol), _rotation);
            AddTrait(typeof(Symbol), _scale);
            AddTrait(typeof(Symbol), _scale2D);
            AddTrait(typeof(Symbol), _sortOrder);
            AddTrait(typeof(Symbol), _isVisibleTrait);
            AddEffectDefinition<EffectVisible>();
            AddEffectDefinition<EffectHighlight>();

            // error display
            CreateErrorDisplay();

            // Only position changes are forwarded from this event; size changes raise
            // OnTransformUpdated from SetSize. DeInitialize removes the handler.
            _position.OnChanged += OnPositionChanged;
        }

        protected override void DeInitialize()
        {
            _position.OnChanged -= OnPositionChanged;
        }

        private void OnPositionChanged()
        {
            OnTransformUpdated?.Invoke(this);
        }

        #endregion

        #region Error Handling

        /// <summary>
        /// The overlay is a full-stretch child of the actor with auto-sized white centered text,
        /// kept inactive until an error is shown.
        /// </summary>
        protected virtual void CreateErrorDisplay()
        {
            ErrorDisplay = new GameObject(
                "Error Message",
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );
            ErrorDisplay.transform.SetParent(Actor.transform, false);
            FillParent(ErrorDisplay.transform as RectTransform);

            _errorText = ErrorDisplay.GetComponent<TMP_Text>();

            _errorText.color = Color.white;
            _errorText.text = DefaultErrorMessage;
            _errorText.alignment = TextAlignmentOptions.Center;

            _errorText.enableAutoSizing = true;
            _errorText.fontSizeMin = 8;
            _errorText.fontSizeMax = 32;

            ErrorDisplay.SetActive(false);
        }

        /// <summary>
        /// Displays an error message when Symbol has an error to display
        /// </summary>
        /// <param name="isOn">Toggle on or off</param>
        /// <param name="errorMessage">Message to display</param>
        public virtual void DisplayErrorMessage(bool isOn, string errorMessage = "")
        {
            // Builds the overlay lazily if it was never built or has been destroyed, since a
            // destroyed Unity object compares equal to null.
            if (ErrorDisplay == null)
            {
                CreateErrorDisplay();
            }

            var hasErrorMessage = !string.IsNullOrEmpty(errorMessage);

            // Only turning on with a message logs it; the overlay text is refreshed even when the
            // on/off state does not change, and an empty message restores the default text.
            if (isOn && hasErrorMessage)
            {
                Debug.LogError(errorMessage);
            }

            if (_errorText != null)
            {
                _errorText.text = hasErrorMessage ? errorMessage : DefaultErrorMessage;
            }

            // no need to flip unless there is a change;
            if (IsShowingError == isOn)
            {
                return;
            }

            IsShowingError = isOn;

            /*
             * Note: This disabling of all graphics exists to prevent rendering
             * when an error occurs.
            */
            foreach (var graphic in Actor.GetCandidateComponentsInChildren<Graphic>())
            {
                // The actor's own graphic is disabled rather than its GameObject deactivated,
                // since deactivating the actor would also hide the error overlay parented under
                // it.
                if (graphic.transform == Actor.transform)
                {
                    graphic.enabled = !isOn;
                    continue;
                }
                graphic.gameObject.SetActive(!isOn);
            }

            /*
             * Note: This is a hack as we don't have a visibility prioritization scheme
             * in place to work around not having the capability to disable all graphics.
             * I presume disabling all graphics intentionally is still a better idea, however?
            */
            if (ErrorDisplay)
            {
                // Runs after the loop, so the overlay ends visible even if the loop deactivated
                // its own text graphic.
                ErrorDisplay.SetActive(isOn);
            }
        }
        #endregion

        #region Size

        private Vector2 GetSize()
        {
            return (Actor.transform as RectTransform).rect.size;
        }

        private void SetSize(Vector2 val)
        {
            var rt = (Actor.transform as RectTransform);
            // SetSizeWithCurrentAnchors makes the rect exactly this size along each axis whatever
            // the anchors, so GetSize then returns the same value.
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, val.x);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, val.y);
            OnTransformUpdated?.Invoke(this);
        }

        private float GetScale()
        {
            return Actor.transform.localScale.x;
        }

        private void SetScale(float val)
        {
            // Uniform scale on all three axes, z included; GetScale reads only x.
            Actor.transform.localScale = Vector3.one * val;
        }

        private float GetRotation()
        {
            return Actor.transform.localRotation.eulerAngles.z;
        }

        private void SetRotation(float val)
        {
            // Rotation is kept to the z axis, which turns a flat UI element in its plane; any x or
            // y rotation is overwritten.
            Actor.transform.localRotation = Quaternion.Euler(0, 0, val);
        }

        #endregion

        private void FillParent(RectTransform rt)
        {
            // Anchors at the parent's corners with zero offsets make the rect exactly cover its
            // parent.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }
    }
}
