/*
 * Drop target on a single tab. SetupTab records the tab and the group it is in at that moment.
 * SwapWithTab later asks that recorded group to swap a dropped panel with the recorded tab.
 */
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.DropZoneModifiers
{
    public class DropZone_RearrangeTabs : MonoBehaviour
    {
        private IAcceptTabs tabGroup;
        private TabPanel panelHit;

        public void SetupTab(TabPanel panel)
        {
            tabGroup = panel.CurrentTabGroup;
            panelHit = panel;
        }

        public bool SwapWithTab(TabPanel newPanel)
        {
            return tabGroup.RearrangeTabs(newPanel, panelHit);
        }
    }
}
