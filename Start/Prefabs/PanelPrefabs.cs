// The Builder's panels, built in code as the prefab files under Resources/Panels hold them, each
// with its PanelMetadata (the RealName the layout names it by), its controller and its own controls;
// and the prefabs the panels load or are given (Noodle, param controls, browser tiles, step cards).
using System;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Start.Prefabs.Panels;

namespace ValdeDor.Start.Prefabs
{
    public static class PanelPrefabs
    {
        // The panels' RealNames: the layout's panel entries (TabPanel Name) name these.
        public const string MapEditor = "Map Editor";
        public const string HudEditor = "HUD Editor";
        public const string MapExplorer = "Map Explorer";
        public const string ChapterGraph = "Chapter Graph";
        public const string BehaviorGraph = "Behavior Graph";
        public const string TraitsInspector = "Traits Inspector";
        public const string Entities = "Entities";
        public const string Config = "Config";
        public const string Symbols = "Symbols";
        public const string AssetBrowser = "Asset Browser";
        public const string MapBrowser = "Map Browser";
        public const string StepManager = "Step Manager";
        public const string BookNotes = "Book Notes";
        public const string Help = "Help";
        public const string Settings = "Settings";
        public const string CodeEditor = "Code Editor";

        public static readonly string[] RealNames =
        {
            MapEditor, HudEditor, MapExplorer, ChapterGraph, BehaviorGraph, TraitsInspector, Entities, Config, Symbols,
            AssetBrowser, MapBrowser, StepManager, BookNotes, Help, Settings, CodeEditor
        };

        public static void Register()
        {
            Panel(TraitsInspector, InspectorPanels.TraitsInspector);
            Panel(BookNotes, InspectorPanels.BookNotes);
            Panel(Help, InspectorPanels.Help);
            Panel(Settings, InspectorPanels.Settings);
            Panel(CodeEditor, InspectorPanels.CodeEditor);
            Panel(Entities, ListPanels.Entities);
            Panel(Config, ListPanels.Config);
            Panel(Symbols, ListPanels.Symbols);
            Panel(AssetBrowser, BrowserPanel.Build);
            Panel(MapBrowser, BrowserPanel.Maps);
            Panel(ChapterGraph, GraphPanels.ChapterGraph);
            Panel(BehaviorGraph, GraphPanels.BehaviorGraph);
            Panel(StepManager, StepManagerPanel.Build);
            Panel(MapEditor, ContentPanels.MapEditor);
            Panel(HudEditor, ContentPanels.HudEditor);
            Panel(MapExplorer, ContentPanels.MapExplorer);
            Player.AddResource("UI/BindableAssets/Noodle", () => GraphPanels.Noodle());
            Player.AddResource("ParamControlPrefabRefs", ParamControls.Refs);
        }

        static void Panel(string realName, Func<GameObject> build) => Player.AddResource("Panels/" + realName, build);
    }
}
