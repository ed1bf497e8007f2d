/*
 * Handles a select-all input action by adding every matching selectable under the content
 * transform to its selection collection. Behavior nodes add their cause or effect asset to the
 * asset cache's selected behaviors. Chapter nodes add their chapter to ChaptersSelectedInUI.
 * Comments and sub-graphs add their Guid to the UI selection. The action is enabled once in Awake,
 * and the handler is attached only between OnEnable and OnDisable.
 */
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Builder.UI.BindableAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class SelectAllHandler : MonoBehaviour
    {
        [SerializeField] private InputActionReference selectAllActionReference;
        [SerializeField] private RectTransform content;
        
        private void Awake()
        {
            if (selectAllActionReference)
            {
                selectAllActionReference.action.Enable();
            }
        }
        private void OnEnable()
        {
            selectAllActionReference.action.performed += OnSelectAllPerformed;
        }

        private void OnDisable()
        {
            selectAllActionReference.action.performed -= OnSelectAllPerformed;
        }

        private void OnSelectAllPerformed(InputAction.CallbackContext obj)
        {
            // Select-all is ignored while play-mode restoration is pending.
            if (StateData.Instance.PlayModeRestorationPending)
            {
                return;
            }
            
            // GetComponentsInChildren returns only active objects by default and includes content
            // itself.
            var selectables = content.GetComponentsInChildren<ISelectable>();
            foreach (var selectable in selectables)
            {
                // Selectables matching no case, such as RerouteNode, are left out.
                switch (selectable)
                {
                    case BehaviorNode behaviorNode:
                        // A behavior node whose target is neither a cause nor an effect adds
                        // nothing.
                        if (behaviorNode.Target is BindableCause bindableCause)
                        {
                            AssetCache.Instance.SelectedBehaviors.TryAdd(bindableCause.Target);
                            continue;
                        }
                        if (behaviorNode.Target is BindableEffect bindableEffect)
                        {
                            AssetCache.Instance.SelectedBehaviors.TryAdd(bindableEffect.Target);
                            continue;
                        }
                        break;
                    case ChapterNode chapterNode:
                        if (chapterNode.Target is BindableChapter bindableChapter)
                        {
                            AssetCache.Instance.ChaptersSelectedInUI.Add(bindableChapter.Target);
                        }
                        break;
                    case CommentElement commentElement:
                        UIData.Instance.SelectedElements.Add(commentElement.Guid);
                        break;
                    case SubGraphElement subGraphElement:
                        UIData.Instance.SelectedElements.Add(subGraphElement.Guid);
                        break;
                }
            }
        }
    }
}
