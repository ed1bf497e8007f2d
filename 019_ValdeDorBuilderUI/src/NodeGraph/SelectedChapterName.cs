/*
 * Shows the selected chapter's name in the attached TMP_Text and rereads it every frame, so the
 * label follows changes without any event subscription.
 */
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    using TMPro;
    [RequireComponent(typeof(TMP_Text))]
    public class SelectedChapterName : MonoBehaviour
    {
        private TMP_Text _tmpText;
        private void Awake()
        {
            _tmpText = GetComponent<TMP_Text>();
        }

        private void Update()
        {
            _tmpText.text = AssetCache.Instance.SelectedChapter.Name;
        }
    }
}
