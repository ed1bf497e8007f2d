/*
 * Gives one visibility rule to every player laser line. Each instance adds its LineRenderer to a
 * static list on Awake, and the first instance also subscribes to camera-scheme changes for all of
 * them. A fixed-step tick ties the enabled flag to whether the loaded player's raycast hits, while
 * ToggleLine, called from PlayerMovement, flips the separate toggle flag.
 */
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using UnityEngine;

namespace ValdeDor.Common.Manager.Player
{
    /// <summary>
    /// Laser visibility is shared by all instances through static state and shows only when toggled
    /// on, enabled and the camera is not first-person.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class PlayerRaycastLaser : MonoBehaviour
    {
        private static bool _isEnabled = true;
        private static bool _isToggledOn = true;
        private static bool _isNotFirstPerson = true;

        private static readonly List<LineRenderer> _lineRenderers = new List<LineRenderer>();
        private static bool IsLineRendererEnabled => _isToggledOn && _isEnabled && _isNotFirstPerson;

        public static void ToggleLine()
        {
            _isToggledOn = !_isToggledOn;
            foreach (var lineRenderer in _lineRenderers)
            {
                // Destroyed renderers stay in the list and compare equal to null, so they are
                // skipped.
                if (lineRenderer == null) continue;
                lineRenderer.enabled =IsLineRendererEnabled;
            }
        }
        
        public static void SetVisibleLine(bool isVisible)
        {
            // Returning when unchanged means the per-tick call from FixedUpdate only touches
            // renderers when the hit state flips.
            if (_isEnabled == isVisible)
            {
                return;
            }

            _isEnabled = isVisible;
            foreach (var lineRenderer in _lineRenderers)
            {
                if (lineRenderer == null) continue;
                lineRenderer.enabled =IsLineRendererEnabled;
            }
        }

        private void Awake()
        {
            _lineRenderers.Add(GetComponent<LineRenderer>());
            _isNotFirstPerson = PlayerControls.CurrentScheme !=
                                PlayerCameraScheme.FirstPerson;
            GetComponent<LineRenderer>().enabled = IsLineRendererEnabled;
            // Only the first registration subscribes, so one listener updates every renderer;
            // since nothing removes entries, later instances never add a second listener.
            if (_lineRenderers.Count == 1)
            {
                EventManager.AddListener(
                    CommonEventCatalog.ChangeCameraScheme,
                    new EventListenerResponder() { ActionOnSuccess = (obj) =>
                    {
                        if (obj is not PlayerCameraScheme cameraScheme)
                        {
                            return;
                        }

                        _isNotFirstPerson = cameraScheme != PlayerCameraScheme.FirstPerson;
                        foreach (var lr in _lineRenderers)
                        {
                            if (lr) lr.enabled = IsLineRendererEnabled;
                        }
                    } });
            }
        }

        private void FixedUpdate()
        {
            // In first person the enabled flag is left as it is; the lines are already off through
            // _isNotFirstPerson.
            if (!_isNotFirstPerson)
            {
                return;
            }
            // Shows the laser only while the player's raycast returns a hit. ToggleLine keeps its
            // own flag, so this tick does not undo it.
            SetVisibleLine(AssetCache.Instance.LoadedPlayer?.Actions.Raycast(true, true) !=
                           null);
        }
    }
}
