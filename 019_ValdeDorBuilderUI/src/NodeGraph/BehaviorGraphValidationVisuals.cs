/*
 * Gives graph UI elements validation styling: a fixed error color for a set of graphics, and a
 * wider tooltip hit area. ApplyTooltipRaycastPadding uses the tooltip's own Graphic, or else the
 * first non-null fallback graphic under the tooltip's transform. It changes nothing if it finds
 * none.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public static class BehaviorGraphValidationVisuals
    {
        public static readonly Color32 WarningColor = Color.yellow;
        public static readonly Color32 ErrorColor = Color.red;

        /// <summary>
        /// Negative raycast padding pushes the hit area 10 units outward on each side.
        /// </summary>
        private const float TOOLTIP_RAYCAST_PADDING = -10.0f;

        public static void ApplyTooltipRaycastPadding(
            TooltipTrigger tooltip,
            IReadOnlyList<Graphic> fallbackGraphics = null)
        {
            if (tooltip == null)
            {
                return;
            }

            Graphic graphic = tooltip.GetComponent<Graphic>();

            if (graphic == null && fallbackGraphics != null)
            {
                foreach (Graphic candidate in fallbackGraphics)
                {
                    if (candidate != null && candidate.transform.IsChildOf(tooltip.transform))
                    {
                        graphic = candidate;
                        break;
                    }
                }
            }

            if (graphic == null)
            {
                return;
            }

            // Turned on so the tooltip receives pointer events even if the graphic was not a
            // raycast target.
            graphic.raycastTarget = true;
            graphic.raycastPadding = new Vector4(
                TOOLTIP_RAYCAST_PADDING,
                TOOLTIP_RAYCAST_PADDING,
                TOOLTIP_RAYCAST_PADDING,
                TOOLTIP_RAYCAST_PADDING
            );
        }

        public static void ApplyErrorColor(IReadOnlyList<Graphic> graphics)
        {
            if (graphics == null)
            {
                return;
            }

            foreach (Graphic graphic in graphics)
            {
                // Skips null or destroyed graphics, so one missing entry does not stop the rest
                // from being colored.
                if (!graphic)
                {
                    continue;
                }

                graphic.color = ErrorColor;
            }
        }
    }
}
