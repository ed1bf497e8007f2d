// The asset browser panel, as its prefab holds it: search bar, breadcrumbs, icon size, folder,
// index, import/export/create buttons, the grid of tiles, the lasso box, and the tile prefab; one
// panel per kind of asset, its folder under Assets and its file extension set (sparks, maps).
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Utilities;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start.Prefabs.Panels
{
    public static class BrowserPanel
    {
        /// <summary>
        /// Sparks and Maps differ only in name, folder under Assets and extension. With an
        /// extension of ".e", the search pattern is "*.e" and the import and export buttons get
        /// "e".
        /// </summary>
        public static GameObject Build() => Build(PanelPrefabs.AssetBrowser, "Sparks", Constants.FileExtensions.Spark);

        public static GameObject Maps() => Build(PanelPrefabs.MapBrowser, "Maps", Constants.FileExtensions.Map);

        static GameObject Build(string realName, string additionalPath, string extension)
        {
            // The real name also serves as the display name.
            GameObject root = PanelUi.Root(realName, realName);
            GameObject bar = Ui.Panel(root.transform, "Toolbar");
            bar.AddComponent<HorizontalLayoutGroup>();
            TMP_InputField search = Ui.Input(bar.transform, "Search");
            // The placeholder is a child of the input field and is handed both to the field and to
            // the browser.
            TMP_Text placeholder = Ui.Label(search.transform, "Placeholder", "Search...");
            search.placeholder = placeholder;
            GameObject crumbs = Ui.Panel(root.transform, "Breadcrumbs");
            crumbs.AddComponent<HorizontalLayoutGroup>();
            // The breadcrumb prefab is a loose object, not placed under the panel. The trail gets
            // it through _breadcrumbPrefab, and Ui.Set hands the trail back for the browser's
            // field.
            GameObject crumb = PanelUi.Prefab("Breadcrumb", typeof(TextMeshProUGUI), typeof(Button));
            ScrollRect scroll = PanelUi.Scroll(root.transform, "Assets");
            // The grid sits on the scroll content, so tiles added there are laid out in cells.
            var grid = scroll.content.gameObject.AddComponent<GridLayoutGroup>();
            // The lasso hangs off the scroll object rather than the content, which keeps the grid
            // from laying it out as if it were a tile.
            GameObject lasso = Ui.Panel(scroll.transform, "Selection Box");
            lasso.AddComponent<Image>();
            Slider size = PanelUi.Slider(bar.transform, "Icon Size");
            // The slider value is an icon scale from half size to double size, starting at 1.
            size.minValue = 0.5f;
            size.maxValue = 2f;
            size.value = 1f;
            Button addFolder = Ui.Button(bar.transform, "Add Folder", "Add Folder");
            Button linkFolder = Ui.Button(bar.transform, "Link Folder", "Link Folder");
            // The fields named here are set first. The Browser's other serialized object fields
            // get generated children, except those whose names contain "prefab".
            var browser = PanelUi.Wire(root.AddComponent<Browser>(),
                ("searchBar", search), ("_searchPlaceholderText", placeholder),
                ("breadcrumbTrail", Ui.Set(crumbs.AddComponent<BreadcrumbTrail>(), "_breadcrumbPrefab", crumb)), ("iconScaleSlider", size),
                ("addFolderButton", addFolder), ("linkFolderButton", linkFolder),
                ("refreshIndexButton", Ui.Button(bar.transform, "Refresh Index", "Refresh")),
                ("layoutGroup", grid), ("content", scroll.content), ("selectionBox", (RectTransform)lasso.transform),
                ("displayPrefab", Tile()), ("importableFileTypes", new[] { extension }),
                ("additionalPath", additionalPath), ("searchPattern", "*" + extension));
            // The prefab's event bindings: the search runs on the entered text, the buttons add
            // and link folders, the slider sizes the tiles.
            search.onEndEdit.AddListener(browser.SearchBrowser);
            addFolder.onClick.AddListener(browser.AddFolder);
            linkFolder.onClick.AddListener(browser.LinkFolder);
            size.onValueChanged.AddListener(browser.SetIconSize);
            // The leading dot is dropped for _fileExt.
            Ui.Set(Tool<ImportAssetBrowserButton>(bar.transform, "Import", browser), "_fileExt", extension.TrimStart('.'));
            Ui.Set(Tool<ExportAssetBrowserButton>(bar.transform, "Export", browser), "_fileExt", extension.TrimStart('.'));
            Tool<CreateAssetBrowserButton>(bar.transform, "Create", browser);
            return root;
        }

        static T Tool<T>(Transform bar, string name, Browser browser) where T : AssetBrowserButton
        {
            // Each tool button is labelled with its own name, carries a tooltip trigger, and gets
            // the browser through _browser. Ui.Set returns the component typed as T.
            Button button = Ui.Button(bar, name, name);
            button.gameObject.AddComponent<TooltipTrigger>();
            return Ui.Set(button.gameObject.AddComponent<T>(), "_browser", browser);
        }

        /// <summary>A tile: icon, name (with its rename field), lock, delete, selection background, tooltip.</summary>
        static GameObject Tile()
        {
            // The tile is a loose prefab object. Its TooltipTrigger is added at creation so that
            // the same trigger fills the display's tooltip field.
            GameObject tile = PanelUi.Prefab("Browser Display", typeof(Image), typeof(TooltipTrigger));
            GameObject selection = Ui.Panel(tile.transform, "Selection Background");
            selection.AddComponent<Image>();
            // The selection background starts inactive.
            selection.SetActive(false);
            // The display's remaining object fields, such as its icon, name, rename field and
            // delete control, become generated named children.
            PanelUi.Wire(tile.AddComponent<BrowserDisplay>(),
                ("selectionBackground", selection), ("tooltip", tile.GetComponent<TooltipTrigger>()),
                ("lockedIcon", Ui.Panel(tile.transform, "Locked").AddComponent<Image>()));
            // BrowserDisplayInput is added after wiring, so none of its fields are filled here.
            tile.AddComponent<BrowserDisplayInput>();
            return tile;
        }
    }
}
