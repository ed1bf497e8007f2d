/*
 * Builds a button whose target graphic is a RawImage and whose label is a new centered TextMeshPro
 * child stretched over the actor's rect, then hands off to ButtonSymbol.Initialize.
 */
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive
{
    public class CustomButton: ButtonSymbol
    {
        protected override void Initialize()
        {
            _button = Actor.GetOrAddComponent<Button>();
            _button.targetGraphic = Actor.GetOrAddComponent<RawImage>();

            // Runs before base.Initialize so the base sees a set Label, skips its child search and
            // black recolor, and reuses this Button.
            CreateLabel();
            base.Initialize();
        }

        private void CreateLabel()
        {
            var obj = new GameObject ("Label");
            obj.transform.SetParent (Actor.transform);
            obj.transform.position = Vector3.zero;
            obj.transform.localPosition = Vector3.zero;
            obj.transform.rotation = Quaternion.identity;
            obj.transform.localRotation = Quaternion.identity;
            Label = obj.AddComponent<TextMeshProUGUI>();
            Label.horizontalAlignment = HorizontalAlignmentOptions.Center;
            Label.verticalAlignment = VerticalAlignmentOptions.Middle;
            Label.text = "Button";
            var rectTransform = obj.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with zero offsets make the label's rect fill its parent's at any
            // size.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
        }
    }
}
