/*
 * Overrides OnScroll with an empty body so wheel events never scroll this ScrollRect's content.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Builder.Panels.StepManager
{
    internal class StepGraphScrollRect : ScrollRect
    {
        public override void OnScroll(PointerEventData eventData)
        {
        }
    }
}
