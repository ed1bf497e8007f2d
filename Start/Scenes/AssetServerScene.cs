// Scene 2, asset-server selection: what the scene file holds. AssetsDomainConfig lists the servers
// (NetworkManager.URLs) in its dropdown; AssetsDomainManager loads the next scene on Continue.
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Manager.Login;

namespace ValdeDor.Start.Scenes
{
    public static class AssetServerScene
    {
        public static void Build()
        {
            Transform canvas = Ui.Canvas("AssetServerCanvas");
            GameObject panel = Ui.Panel(canvas, "AssetServer");
            Ui.Label(panel.transform, "Title", "Asset server");
            var config = panel.AddComponent<AssetsDomainConfig>();
            Ui.Set(config, "dataSourceDropdown", Ui.Dropdown(panel.transform, "DataSource"));
            Button continueButton = Ui.Button(panel.transform, "Continue", "Continue");
            Ui.Set(config, "continueButton", continueButton);

            var manager = new GameObject("AssetsDomainManager").AddComponent<AssetsDomainManager>();
            Ui.Set(manager, "assetsDomainConfig", config);
        }
    }
}
