/*
 * Deletes the chapter selected in AssetCache when the attached Button is clicked. Awake registers
 * the handler and OnDestroy removes it if the button still exists. The chapter to delete is read
 * at click time, so it follows later selection changes.
 */
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    [RequireComponent(typeof(Button))]
    public class DeleteSelectedChapterButton : UIBehaviour
    {
        private Button button;

        protected override void Awake()
        {
            base.Awake();
            button = GetComponent<Button>();
            button.onClick.AddListener(DeleteChapter);
        }

        protected override void OnDestroy()
        {
            if (button)
            {
                button.onClick.RemoveListener(DeleteChapter);
            }

            base.OnDestroy();
        }

        private void DeleteChapter()
        {
            Singleton<AssetCache>.Instance.DeleteChapter(Singleton<AssetCache>.Instance.SelectedChapter);
            return;
        }
    }
}
