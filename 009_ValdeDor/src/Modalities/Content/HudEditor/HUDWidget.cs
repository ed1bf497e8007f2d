/*
 * Turns a click on a HUD element into a change of the editor's spark selection, held in the shared
 * AssetCache singleton. Setup stores the spark before any click, and OnPointerClick replaces the
 * selection with it, or adds it while Modifier is held.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Builder.Modalities.Content;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Modalities.Content.HudEditor {
    public class HUDWidget : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        private HUDCanvas _canvas;
        private Spark _spark;

        public void Setup(HUDCanvas can, Spark spk) {
            _canvas = can;
            _spark = spk;
        }

        public void OnPointerDown(PointerEventData eventData) {}

        public void OnPointerUp(PointerEventData eventData) {}

        public void OnPointerClick(PointerEventData click) {
            // A drag that ends over the widget still raises a click, and it leaves the selection
            // unchanged.
            if (click.dragging)
            {
                return;
            }
            // The clear runs even while a chapter loads, so a plain click then can leave nothing
            // selected.
            if (!InputManager.GetButton("Modifier") && SelectionUtility.GetSelectedSparks<Spark>().Any())
            {
                Singleton<AssetCache>.Instance.SelectedSparks.Clear();
            }
            if (!Singleton<AssetCache>.Instance.IsLoadingChapter)
            {
                Singleton<AssetCache>.Instance.SelectedSparks.Add(_spark);
            }
        }
    }
}
