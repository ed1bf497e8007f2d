/*
 * Contract for anything panels can dock in: it exposes the docked list and can add, remove, swap
 * and count panels; Newtonsoft serializes implementers by reference.
 */
using System.Collections.Generic;
using ValdeDor.Common.Framework.Windowing.Elements;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Interfaces
{
    [JsonObject(IsReference = true)]
    public interface IAcceptTabs
    {
        List<TabPanel> TabsDocked { get; }

        bool AddTab(TabPanel tab);
        void RemoveTab(TabPanel panel);
        bool RearrangeTabs(TabPanel panel1, TabPanel panel2);
        int GetTabCount();
    }
}
