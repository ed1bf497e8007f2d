/*
 * Keeps one UIGroupElement per live group in UIData, polling on a TickTimer in LateUpdate, and
 * serves the group and ungroup buttons. Each poll first creates views for newly live groups, then
 * destroys views whose groups are no longer live. NewGroup and Ungroup gather the selected
 * behaviors' instance guids plus the selected UI elements, change UIData, drop empty groups, and
 * poll immediately so the views update without waiting for the next tick.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class UIGroupManager : MonoBehaviour, IPoll
    {
        [SerializeField] UIGroupElement prefab;
        [SerializeField] Transform nodeGroupsParent;
        [SerializeField] Button groupButton;
        [SerializeField] Button ungroupButton;
        [SerializeField] TickTimer pollTick = new(10, 0);

        /// <summary>
        /// Keyed by UIGroup reference, since UIGroup does not override equality; a DeepCopy of a
        /// group counts as a different key.
        /// </summary>
        readonly Dictionary<UIGroup, UIGroupElement> elements = new();
        /// <summary>
        /// Reused buffer: entries can't be removed while iterating elements.Keys, so stale groups
        /// are collected here first and removed afterwards.
        /// </summary>
        readonly List<UIGroup> temp = new();

        void Start()
        {
            groupButton.onClick.AddListener(NewGroup);
            ungroupButton.onClick.AddListener(Ungroup);
        }

        void LateUpdate()
        {
            if (pollTick.TryTick(Time.deltaTime)) {
                Poll();
            }
        }

        public void Poll()
        {
            AddNewGroups();
            RemoveOldGroups();
        }

        void AddNewGroups()
        {
            foreach (var group in Singleton<UIData>.Instance.Groups.Values) {
                if (!Singleton<UIData>.Instance.IsLiveGroup(group)) continue;
                if (!elements.ContainsKey(group)) {
                    var element = Instantiate(prefab, nodeGroupsParent);
                    // Placed first among its siblings so group backgrounds render behind later
                    // siblings such as the nodes.
                    element.transform.SetAsFirstSibling();
                    element.Bind(group);
                    elements.Add(group, element);
                }
            }
        }

        void RemoveOldGroups()
        {
            temp.Clear();
            foreach (var group in elements.Keys) {
                if (!Singleton<UIData>.Instance.IsLiveGroup(group)) {
                    temp.Add(group);
                }
            }

            foreach (var group in temp) {
                Destroy(elements[group].gameObject);
                elements.Remove(group);
            }
            
            temp.Clear();
        }

        [ContextMenu("NewGroup")]
        void NewGroup()
        {
            // Both sequences are lazy, so the selection is read only when UIData enumerates them
            // in NewGroup.
            var elements = StateManager.Instance.Assets.SelectedBehaviors.Select(b => b.GuidInstance);
            elements = elements.Concat(Singleton<UIData>.Instance.SelectedElements);
            
            Singleton<UIData>.Instance.NewGroup(elements);
            Singleton<UIData>.Instance.RemoveEmptyGroups();
            Poll();
        }
        
        [ContextMenu("Ungroup")]
        void Ungroup()
        {
            var elements = StateManager.Instance.Assets.SelectedBehaviors.Select(b => b.GuidInstance);
            elements = elements.Concat(Singleton<UIData>.Instance.SelectedElements);
            
            Singleton<UIData>.Instance.Ungroup(elements);
            Singleton<UIData>.Instance.RemoveEmptyGroups();
            Poll();
        }
    }
}
