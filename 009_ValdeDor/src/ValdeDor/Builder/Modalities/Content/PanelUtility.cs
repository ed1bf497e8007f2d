using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content
{
    public static class PanelUtility
    {
        /// <summary>
        /// Performs a Raycast based on a screen point and a Raw Image.
        /// </summary>
        /// <param name="rawImage">The raw image that renders the scene in the UI.</param>
        /// <param name="camera">The camera in the game responsible for rendering the contents of the raw image.</param>
        /// <param name="screenPoint">Screen space point relative to the panel.</param>
        /// <param name="hit">The output Raycast hit.</param>
        /// <param name="layerMask">A mask restricting what result to accept</param>
        public static bool RaycastRenderTexture(RawImage rawImage, Camera camera, Vector2 screenPoint, out RaycastHit hit, int layerMask = Physics.DefaultRaycastLayers)
        {
            // A null camera is correct for a Screen Space Overlay canvas only.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rawImage.rectTransform, screenPoint, null, out Vector2 localPoint);
            // Turns the local point into 0..1 coordinates across the rect, which matches viewport
            // space of the camera rendering into the image.
            var normalizedUV = Rect.PointToNormalized(rawImage.rectTransform.rect, localPoint);
            // The ray comes from the scene camera, not the UI, so hits are in the rendered world.
            return Physics.Raycast(camera.ViewportPointToRay(normalizedUV), out hit, Mathf.Infinity, layerMask);
        }
    }
}
