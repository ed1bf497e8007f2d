/*
 * Small GameObject and Transform helpers for UI layout, draw order and 3D framing. Stretching
 * resets a RectTransform to fill an anchor area, and ShowUIObjectOnTop adds or removes an
 * overriding Canvas. The bounds helper merges renderer bounds, which FocusOn uses to set an
 * object's local z so the object fits the camera's field of view. EnsureObjectIsChild walks up the
 * parents by name and builds a readable path.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    public static class UnityUtilities
    {
        /// <summary>
        /// Fill the parent object with this rect
        /// </summary>
        public static void FillParentWithRect(this GameObject obj)
        {
            ResizeObjectToAnchors(obj, Vector2.zero, Vector2.one);
        }

        public static RectTransform ResizeObjectToAnchors(this GameObject obj, Vector2 min, Vector2 max)
        {
            RectTransform rectTransform = obj.transform.GetComponent<RectTransform>();
            rectTransform.anchorMin = min;
            rectTransform.anchorMax = max;
            // A zero sizeDelta makes the rect match the anchor area exactly, so anchors
            // (0,0)-(1,1) fill the parent.
            rectTransform.sizeDelta = Vector2.zero;
            // Position, rotation and scale are also reset, so earlier transforms don't shift or
            // scale the result.
            rectTransform.anchoredPosition3D = Vector3.zero;
            rectTransform.localRotation = Quaternion.identity;
            rectTransform.localScale = Vector3.one;
            return rectTransform;
        }

        public static void ShowUIObjectOnTop(this GameObject obj, bool onTop)
        {
            if (onTop)
            {
                var canvasForEditing = obj.AddComponent<Canvas>();
                // A nested Canvas with override sorting draws by its own sortingOrder, here 1,
                // above content at the default 0.
                canvasForEditing.overrideSorting = true;
                canvasForEditing.sortingOrder = 1;

                foreach (var textObj in obj.GetComponentsInChildren<TMP_Text>())
                {
                    // Rebuilds the text meshes right after the canvas is added.
                    textObj.ForceMeshUpdate();
                }
            }
            else
            {
                var canvasForEditing = obj.GetComponent<Canvas>();
                var raycaster        = obj.GetComponent<GraphicRaycaster>();

                if (raycaster != null)
                {
                    // The GraphicRaycaster is removed before the Canvas it depends on.
                    Object.Destroy(raycaster);
                }

                if (canvasForEditing != null)
                {
                    Object.Destroy(canvasForEditing);
                }
            }
        }

        public static void ReparentTransformAndResetPosition(this Transform selected, Transform newParent)
        {
            selected.SetParent(newParent);
            selected.localRotation = Quaternion.identity;
            selected.localPosition = Vector3.zero;
            selected.localScale    = Vector3.one;
        }

        public static Bounds GetBoundsWithChildren(this GameObject gameObject)
        {
            var renderer  = gameObject.GetComponent<Renderer>();
            // GetComponentsInChildren includes renderers on the object itself, so no renderers
            // here means none at all, and default bounds are returned with a warning.
            var renderers = gameObject.GetComponentsInChildren<Renderer>();

            if (renderer == null && (renderers == null || renderers.Length == 0))
            {
                LogUtility.LogWarning($"Object {gameObject} has no renderers found.");
                return default;
            }

            // Starts from the object's own renderer, or else the first renderer on an active
            // GameObject, then grows to enclose every enabled renderer.
            var bounds = renderer != null 
                ? renderer.bounds 
                : renderers.FirstOrDefault(x => x.gameObject.activeSelf).bounds;

            if (renderers is {Length: > 0})
            {
                foreach (var render in renderers)
                {
                    if (render.enabled)
                    {
                        bounds.Encapsulate(render.bounds);
                    }
                }
            }

            return bounds;
        }

        public static void FocusOn(this Camera camera, GameObject focusedObject, float marginPercentage)
        {
            // https://stackoverflow.com/questions/39927905/view-frustum-culling-how-to-determine-how-far-should-camera-be-from-object-so-i
            // https://answers.unity.com/questions/588479/how-to-set-camera-to-focus-on-an-object.html
            Bounds bounds = focusedObject.GetBoundsWithChildren();
            
            // This is the distance at which the largest extent, times the margin, fills half the
            // vertical field of view. For example, extent 1, margin 1.2 and fov 60 give 1.2 / tan
            // 30°, about 2.08.
            var cameraDistance = Mathf.Max(
                new[] {
                    bounds.extents.x,
                    bounds.extents.y,
                    bounds.extents.z
                }) * marginPercentage / Mathf.Tan(Mathf.Deg2Rad * camera.fieldOfView / 2f);

            Vector3 pos = focusedObject.transform.localPosition;
            // Moves the object, not the camera, by setting its local z to that distance.
            pos.z = cameraDistance;
            focusedObject.transform.localPosition = pos;
        }

        /// <summary>
        /// Check if the child is a child of the parent. This will construct a readable path in the out parameter pathFromChildToParent.
        /// </summary>
        /// <param name="child">The potential child</param>
        /// <param name="expectedParent">The expected parent</param>
        /// <param name="pathFromChildToParent">Out debug path</param>
        public static bool EnsureObjectIsChild(this Transform child, Transform expectedParent, out string pathFromChildToParent, bool includeSelf = true)
        {
            const int maxIterations = 50;
            pathFromChildToParent = child.name;
            int iterationCount    = 0;
            // Compares names, not references, so any object with the same name counts as a match;
            // an immediate match returns just the child's name.
            if (child.name == expectedParent.name)
                return true;

            // Walks up at most 50 levels and prepends each name, giving "Panel/Button" for a
            // Button under Panel.
            while (iterationCount < maxIterations && child.parent != null && child.parent.name != expectedParent.name)
            {
                child                  = child.parent;
                pathFromChildToParent  = child.name + "/" + pathFromChildToParent;
                iterationCount++;
            }

            // Reaching a root without a name match returns false and a null path.
            if (child.parent == null || iterationCount > maxIterations)
            {
                pathFromChildToParent = null;
                return false;
            }

            if (includeSelf)
            {
                // With includeSelf the matched parent's name is prepended, giving
                // "Root/Panel/Button".
                pathFromChildToParent = child.parent.name + "/" + pathFromChildToParent;
            }

            return true;
        }
    }
}
