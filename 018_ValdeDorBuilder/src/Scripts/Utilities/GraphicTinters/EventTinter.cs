/*
 * Base for components that show an on/off state by recoloring a UI graphic. Subclasses decide when
 * to call ToggleTint, which sets the tint color and mirrors the state onto an optional toggle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Scripts.Utilities.GraphicTinters
{
    public abstract class EventTinter : MonoBehaviour
    {
        [SerializeField] protected Graphic tintedGraphic;
        [SerializeField] protected Toggle _optionalToggle;
        [SerializeField] protected Color tintedColor = new (1, 0f, 1, 0.2f);

        protected void ToggleTint(bool tintIsOn)
        {
            if (tintedGraphic == null)
            {
                Debug.LogError($"[EventTinter - {(gameObject != null ? gameObject.name : "null object")}] Can't tint null graphic.");
                return;
            }

            // Off sets Color.clear, so the graphic turns fully transparent rather than going back
            // to an earlier color.
            tintedGraphic.color = tintIsOn ? tintedColor : Color.clear;

            // If this graphic is bound to a toggle, update its value without notifying to avoid inf loops
            if (_optionalToggle != null)
            {
                _optionalToggle.SetIsOnWithoutNotify(tintIsOn);
            }
        }
    }
}
