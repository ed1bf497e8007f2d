/*
 * Turns two-finger pinches into UI scroll events. A first finger down raycasts the UI and
 * remembers the object hit. A second finger subscribes the move handler, which tracks the spread
 * between the two touches and sends its change as a vertical scroll to that object. Lifting a
 * finger when at most one touch remains unsubscribes the handler and resets the spread.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace ValdeDor.Builder.Scripts.Utilities
{
    public class TouchGestureConverter : MonoBehaviour
    {
        [SerializeField] private float pinchDistanceSensitivity = 1;

        private float _previousDistance;
        private GameObject _panelHit;
        private void Start()
        {
            EnhancedTouchSupport.Enable();
            Touch.onFingerDown += OnFingerPress;
            Touch.onFingerUp += OnFingerLift;
        }

        private void OnFingerLift(Finger obj)
        {
            // Tracking continues while more than one touch is still active.
            if (Touch.activeTouches.Count > 1)
            {
                return;
            }

            // Stops pinch tracking once fewer than two fingers remain, and clears the stored distance so
            // the next pinch starts fresh.
            Touch.onFingerMove -= CheckForZoomAndPan;
            _previousDistance = 0;
        }

        private void OnFingerPress(Finger finger)
        {
            if (Touch.activeTouches.Count == 1)
            {
                FindObjectHit();
                return;
            }
            
            if (Touch.activeTouches.Count != 2)
            {
                return;
            }
            
            // The handler is added only when the count reaches exactly two, so a third finger does
            // not add it.
            Touch.onFingerMove += CheckForZoomAndPan;
        }

        private bool FindObjectHit()
        {
            List<RaycastResult> hitObjectsList = new();
            EventSystem.current.RaycastAll( new PointerEventData(EventSystem.current)
                {
                    position = Touch.activeTouches[0].screenPosition
                },
                hitObjectsList
            );

            if (hitObjectsList.Any() == false)
            {
                return false;
            }

            // RaycastAll sorts its results, so the first entry is the frontmost object. When
            // nothing is hit, the earlier target is kept.
            _panelHit = hitObjectsList.First().gameObject;
            return true;
        }

        private void CheckForZoomAndPan(Finger f)
        {
            if (Touch.activeTouches.Count < 2)
            {
                return;
            }
            
            Touch touchZero = Touch.activeTouches[0];
            Touch touchOne = Touch.activeTouches[1];

            float distance = (touchOne.screenPosition - touchZero.screenPosition).magnitude;
            // Until both touches report Moved, only the baseline spread is refreshed, so the first
            // real move is measured from the latest resting spread.
            if (touchZero.phase != TouchPhase.Moved || touchOne.phase != TouchPhase.Moved)
            {
                _previousDistance = distance;
                return;
            }
            
            Vector2 touchZeroDir = touchZero.delta;
            Vector2 touchOneDir = touchOne.delta;
            float moveDot = Vector2.Dot(touchZeroDir.normalized, touchOneDir.normalized);
            // A dot product of -1 means opposite directions, so this accepts dots from -1 to -0.9.
            // A zero baseline means no spread has been recorded yet.
            if (_previousDistance != 0 && moveDot < 0 && moveDot + 1 <= 0.1f)
            {
                // For example, a spread of 220 after 200 with sensitivity 1 gives +20; spreading
                // the fingers scrolls positive and pinching scrolls negative.
                var newDelta = (distance - _previousDistance) * pinchDistanceSensitivity;
                Debug.Log(newDelta);
                var scrollEvent = new PointerEventData(EventSystem.current)
                {
                    position = (touchZero.startScreenPosition + touchOne.startScreenPosition) / 2,
                    scrollDelta = new Vector2(0, newDelta)
                };
                ExecuteEvents.Execute(_panelHit, scrollEvent, ExecuteEvents.scrollHandler);
            }
            _previousDistance = distance;
        }
    }
}
