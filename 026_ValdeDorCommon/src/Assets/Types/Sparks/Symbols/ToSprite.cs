/*
 * Turns an object's 3D renderers into UI RawImages in place. It gives the root a RectTransform,
 * then for each renderer found in children copies the material's texture and color into a RawImage
 * sized from the renderer's bounds and removes the collider, mesh filter and renderer. When no
 * renderers are found and the system is in authoring state, it gives the object a faint white
 * graphic so it stays visible, unless an Image, RawImage or TMP_Text is already present.
 */
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI.Extensions;


namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class ToSprite
    {
        public static void ConvertInPlace(GameObject go)
        {
            // The root needs a RectTransform so the converted children lay out as UI under it.
            _ = go.GetOrAddComponent<RectTransform>();

            Renderer[] renderers = go.GetCandidateComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                Create2D(renderer.gameObject, renderer);
                if (renderer.gameObject.transform is RectTransform rT)
                {
                    // Create2D sizes the rect from the world bounds, so a 1×1 result, for example
                    // from a unit quad, is changed to stretch over the parent instead.
                    if (rT.rect.size == Vector2.one)
                    {
                        rT.anchorMin = Vector2.zero;
                        rT.anchorMax = Vector2.one;
                        rT.sizeDelta = Vector2.zero;
                    }
                }
                Remove3D(renderer.gameObject);
            }

            // A placeholder graphic is only added when nothing could be converted and the system
            // is authoring.
            if (renderers.Length == 0 && Singleton<StateData>.Instance.CurrentState == Constants.SystemState.Authoring)
            {
                var graphic = go.GetCandidateComponentInChildren<UnityEngine.UI.Graphic>();
                if (graphic != null)
                {
                    // Don't add missing asset graphic in certain components
                    if (graphic is UnityEngine.UI.Image or UnityEngine.UI.RawImage or TMP_Text)
                    {
                        return;
                    }
                }

                // Just in case
                if (graphic == null)
                {
                    graphic = go.AddComponent<UnityEngine.UI.Image>();
                }

                Color color = Color.white;
                // An alpha of 0.2 leaves the placeholder a faint white tint.
                color.a = 0.2f;
                graphic.color = color;
            }
        }

        private static void Create2D(GameObject go, Renderer renderer)
        {
            var image = go.GetOrAddComponent<UnityEngine.UI.RawImage>();
            Material mat = renderer.material;
            image.texture = MaterialUtils.GetTexture(mat);
            image.color = MaterialUtils.GetColor(mat);

            // The world-space bounds extent gives the UI size. The z depth is dropped, so bounds
            // of 2×3×1 become a 2×3 sizeDelta with centered anchors.
            Vector3 size = renderer.bounds.max - renderer.bounds.min;
            var rectTransform = go.GetComponent<RectTransform>();
            if (go.transform.parent != null && go.transform.parent is RectTransform)
            {
                rectTransform.anchorMin = Vector2.zero;
                rectTransform.anchorMax = Vector2.one;
                rectTransform.sizeDelta = Vector2.zero;
            }
            rectTransform.localScale = Vector3.one;
            rectTransform.anchorMin = Vector2.one * 0.5f;
            rectTransform.anchorMax = Vector2.one * 0.5f;
            rectTransform.sizeDelta = new Vector2(size.x, size.y);
        }

        private static void Remove3D(GameObject go)
        {
            // Object.Destroy takes effect at the end of the frame, so the renderer already read by
            // Create2D stays usable until then.
            Object.Destroy(go.GetComponent<Collider>());
            Object.Destroy(go.GetComponent<MeshFilter>());
            Object.Destroy(go.GetComponent<Renderer>());
        }
    }
}
