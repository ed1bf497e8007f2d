/*
 * Drop target on a tab strip: SetupTabGroup stores the receiving group, and AddTab later hands a
 * dropped panel to it and returns that group's result.
 */
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.DropZoneModifiers
{
    public class DropZone_AttachToGroup : MonoBehaviour
    {
        private IAcceptTabs tabGroup;

        public void SetupTabGroup(IAcceptTabs dock) => tabGroup = dock;

        public bool AddTab(TabPanel newPanel) => tabGroup.AddTab(newPanel);
    }
}
