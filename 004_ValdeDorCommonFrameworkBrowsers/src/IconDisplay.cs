/*
 * Shows one browser item as a name label, an icon and an optional tooltip. It keeps the object it
 * stands for, so that OnClick can pass that object to the callback given to Setup. Subclasses can
 * call SetupTooltip to set the tooltip text.
 */
using System;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Framework.Browsers
{
    public class IconDisplay : MonoBehaviour
    {

        [SerializeField]
        protected TMP_Text nameLabel;

        [SerializeField]
        protected Image iconImage;

        [SerializeField]
        protected TooltipTrigger tooltip;

        public string Name => nameLabel.text;

        public Sprite Icon
        {
            get => iconImage.sprite;
            set => iconImage.sprite = value;
        }

        public object DisplayedObject { get; protected set; }

        protected Action<object> onClickCallback;

        public virtual void Setup(object obj, Action<object> callback = null)
        {
            onClickCallback = callback;
            DisplayedObject = obj;

            // If there is no tooltip, Setup stops here; the object and callback are already
            // stored.
            if (!SetupTooltip())
                return;

            // SetupTooltip enables the tooltip for any non-null text, so this step also disables
            // it when the text is empty.
            tooltip.enabled = (tooltip.text != string.Empty);
        }

        /// <summary>
        /// Falls back to a TooltipTrigger on the same GameObject when none is assigned, and returns
        /// false if there is none. A null text keeps the current tooltip text.
        /// </summary>
        protected bool SetupTooltip([CanBeNull] string text = null)
        {
            // for prefabs, we might need to get the tooltip in Awake, hence this boiler plate.
            if (tooltip == null)
            {
                tooltip = GetComponent<TooltipTrigger>();
                if(tooltip == null)
                    return false;
            }
                
            if (text != null)
                tooltip.text = text;

            tooltip.enabled = (tooltip.text != null);

            return true;
        }

        public void OnClick()
        {
            // Does nothing if Setup was given no callback.
            onClickCallback?.Invoke(DisplayedObject);
        }

        public void SetName(string displayName)
        {
            nameLabel.text = displayName;
        }
    }
}
