/*
 * Fits an Image or RawImage inside its parent RectTransform within the parent's padded area,
 * keeping the graphic's aspect ratio. FillParent first resolves the graphic's pixel size. It then
 * resets the target's anchors, pivot and scale to the centre. Finally it sizes the target to touch
 * the padded area on one axis and centres it on the other.
 */
using System.Runtime.CompilerServices;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public class UIParentFiller : MonoBehaviour
    {
        public Padding padding;

        /// <summary>
        /// Inspector context-menu entry; it targets the first Graphic found on this object or its
        /// children.
        /// </summary>
        [ContextMenu("FillParent")]
        private void FillParent()
        {
            Graphic targetGraphic = GetComponentInChildren<Graphic>();
            FillParent(targetGraphic);
        }

        public void FillParent(Graphic targetGraphic)
        {
            // Logs only the method name, marking each call.
            Log();
            if (!TryGetGraphicResolution(targetGraphic, out Vector2Int graphicResolution, out string errorMessage))
            {
                LogError(errorMessage);
                return;
            }

            // If the graphic or its parent lacks a RectTransform, nothing is changed and no error
            // is logged.
            RectTransform parentRect = targetGraphic.transform.parent as RectTransform;
            if (!parentRect) return;
            
            RectTransform targetRect = targetGraphic.transform as RectTransform;
            if (!targetRect) return;

            SetTransformToFillParent(targetRect, parentRect, graphicResolution, padding);
        }

        private static bool TryGetGraphicResolution(Graphic graphic, out Vector2Int resolution, out string errorMessage)
        {
            errorMessage = null;
            resolution = default;
            
            if (graphic == null || !graphic)
            {
                errorMessage = "Given graphic is null.";
                return false;
            }
            
            Texture texture = null;

            // Graphics other than Image and RawImage leave texture null and fail at the check
            // below.
            if (graphic is Image image)
            {
                if (image.sprite == null || !image.sprite)
                {
                    errorMessage = "Image.sprite is null.";
                    return false;
                }

                texture = image.sprite.texture;
                resolution = Vector2Int.RoundToInt(image.sprite.rect.size);
            }
            else if (graphic is RawImage rawImage)
            {
                texture = rawImage.texture;
            }

            if (texture == null || !texture)
            {
                errorMessage = "Graphic's texture is null.";
                return false;
            }
            
            // The texture's pixel size supplies the aspect ratio. For an Image the sprite's rect
            // is used instead, so a sprite packed in an atlas keeps its own proportions.
            if (!(graphic is Image)) resolution = new Vector2Int(texture.width, texture.height);
            return true;
        }

        /// <summary>
        /// Squishes the target rect so that it doesn't extend out of the parent.
        /// </summary>
        private static void SetTransformToFillParent(RectTransform target, RectTransform parent, Vector2Int resolution, Padding padding)
        {
            // A centred pivot and anchors with unit scale keep an earlier layout from offsetting
            // or scaling the new rect.
            ResetRectTransform(target);
            Rectangle availableSpace = Rectangle.RemovePadding(parent.rect, padding);

            Vector2 availableSpaceSize = availableSpace.Size;
            
            float parentAspectRatio = availableSpaceSize.x / availableSpaceSize.y;
            float resolutionAspectRatio = (float)resolution.x / resolution.y;
            
            // If the space is wider than the graphic, the fit is by height; otherwise it is by
            // width. E.g. a 200x100 space (ratio 2) with a 100x100 image (ratio 1) gives 100x100,
            // while a 100x200 space (0.5) with a 200x100 image (2) gives 100x50.
            Vector2 newSize = parentAspectRatio > resolutionAspectRatio
                ? new Vector2(availableSpaceSize.y * resolutionAspectRatio, availableSpaceSize.y)
                : new Vector2(availableSpaceSize.x, availableSpaceSize.x / resolutionAspectRatio);

            Rectangle targetRect = Rectangle.CenterSize(availableSpace.Center, newSize);
            target.SetParentSpaceRect(targetRect);
        }

        private static void ResetRectTransform(RectTransform target)
        {
            target.localScale = Vector3.one;
            target.pivot = Vector2.one * 0.5f;
            target.anchorMin = Vector2.one * 0.5f;
            target.anchorMax = Vector2.one * 0.5f;
            target.anchoredPosition = default;
        }

        /// <summary>
        /// CallerMemberName fills memberName with the calling method, so messages read like
        /// "[UIParentFiller] [FillParent] ...".
        /// </summary>
        private static void Log(string message = "", [CallerMemberName] string memberName = "")
        {
            Debug.Log($"[UIParentFiller] [{memberName}] {message}");
        }

        private static void LogError(string message = "", [CallerMemberName] string memberName = "")
        {
            Debug.LogError($"[UIParentFiller] [{memberName}] {message}");
        }
    }
}
