/*
 * Adds a new chapter to the loaded book when the attached Button is clicked. Awake registers the
 * click handler, and OnDestroy removes it if the button still exists.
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
    public class CreateChapterButton : UIBehaviour
    {
        private Button button;

        protected override void Awake()
        {
            base.Awake();
            button = GetComponent<Button>();
            button.onClick.AddListener(CreateChapter);
        }

        protected override void OnDestroy()
        {
            if (button)
            {
                button.onClick.RemoveListener(CreateChapter);
            }

            base.OnDestroy();
        }

        private static void CreateChapter()
        {
            // The chapter reaches the book only inside the loader's callback, so nothing is added
            // until LoadChapter invokes it.
            AssetLoader.LoadChapter(chapter => Singleton<AssetCache>.Instance.LoadedBook.Chapters.Add(chapter), true);
        }
    }
}
