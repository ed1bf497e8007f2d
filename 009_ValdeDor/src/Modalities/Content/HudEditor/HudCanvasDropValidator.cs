/*
 * Decides whether a dragged browser item may be dropped onto the HUD canvas. The base validator's
 * type check runs first, and by default only Symbol and ConfigUi payloads pass it. The canvas must
 * then have an active UI group.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Builder.Manager.Event.BrowserDrop;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace Modalities.Content.HudEditor
{
    /// <summary>
    /// Validation to run when over the HudCanvas (plane/screen)
    /// </summary>
    public class HudCanvasDropValidator<T> : DefaultBrowserDropValidator<Spark>
    {
        private readonly UICanvasManager _canvas;

        public HudCanvasDropValidator(UICanvasManager canvas)
        {
            _canvas = canvas;

            // Fills in the accepted types only when the base left them null or empty, so a list
            // that is already set is kept.
            if (ValidPayloadObjectTypes == null || ValidPayloadObjectTypes.Count == 0)
                ValidPayloadObjectTypes = new List<Type> { typeof(Symbol), typeof(ConfigUi) };
        }

        public override bool IsPayloadValid(object payloadObj, out string error)
        {
            if (!base.IsPayloadValid(payloadObj, out error))
                return false;
            
            // A null canvas skips this check, so the base check alone decides.
            if (_canvas != null && _canvas.ActiveUI == null)
            {
                error = "HUDCanvas does not have an active group. Please add a UIContainer in the scene or create a screen-space HUD with the HUD Editor's + button.";
                // Flashes the canvas's UI container dropdown along with returning the error.
                _canvas.FlashUIContainerDropdown();

                return false;
            }

            // Clears any message the base check left behind once the payload is accepted.
            error = "";
            return true;
        }
    }
}
