using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Opens the configured URL when the user clicks the TMP link whose ID matches linkId; clicks
    /// on other links or plain text are ignored.
    /// </summary>
    public class TMP_LinkHookup : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        [Tooltip("The UI GameObject having the TextMesh Pro component.")]
        private TMP_Text text;

        [SerializeField]
        [Tooltip("The URL to be opened.")]
        private string url = "https://docs.product.example/";

        [SerializeField]
        [Tooltip("The Link ID to be Activated.")]
        private string linkId;

        public void OnPointerClick(PointerEventData eventData)
        {
            // The camera argument is null, which suits a Screen Space Overlay canvas. When no link
            // is hit the index is -1 and the click is ignored.
            var linkIndex = TMP_TextUtilities.FindIntersectingLink(text, Input.mousePosition, null);
            if ( linkIndex == -1 )
            {
                return;
            }
            var clickedID = text.textInfo.linkInfo[linkIndex].GetLinkID();
            if ( linkId != clickedID )
            {
                return;
            }

            Application.OpenURL(url);
        }
    }
}
