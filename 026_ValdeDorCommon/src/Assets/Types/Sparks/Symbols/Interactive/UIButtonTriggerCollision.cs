/*
 * Lets the loaded player press a UI button by physical contact: a trigger BoxCollider sized to the
 * RectTransform invokes the Button's onClick when one of the player's colliders enters.
 */
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

using Color = UnityEngine.Color;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive
{
    public class UIButtonTriggerCollision: UIBehaviour
    {
        Player Player=> Singleton<AssetCache>.Instance.LoadedPlayer;
        private BoxCollider _triggerCollider;
        private Button _button;

        protected override void Start()
        {
            _triggerCollider = gameObject.GetOrAddComponent<BoxCollider>();
            _triggerCollider.isTrigger = true;
            // sizeDelta is a Vector2, so the collider's depth becomes 0; the same sizing is
            // repeated whenever the rect changes.
            _triggerCollider.size = ((RectTransform)transform).sizeDelta;
            _button = GetComponent<Button>();
            
            
            base.Start();
        }
        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // This can run before Start has created the collider, hence the check.
            if (_triggerCollider)
            {
                _triggerCollider.size = ((RectTransform)transform).sizeDelta;
            }
        }
        /// <summary>
        /// OnTriggerEnter is called when the Collider other enters the trigger.
        /// </summary>
        /// <param name="other">The other Collider involved in this collision.</param>
        private void OnTriggerEnter(Collider other)
        {
            // The Button is looked up again if it was missing at Start, and the entry is ignored
            // while none exists.
            if(_button == null)
            {
                _button = GetComponent<Button>();
                if(_button == null)
                {
                    return;
                }
            }
            if (Player!=null && Player.ContainsCollider(other))
            {
                // Raises onClick directly, which bypasses the button's interactable flag.
                _button.onClick.Invoke();
                
            }
        }
    }
}
