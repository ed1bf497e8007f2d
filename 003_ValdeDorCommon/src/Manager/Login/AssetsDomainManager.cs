using UnityEngine;
using UnityEngine.SceneManagement;
using Constants_Scenes = ValdeDor.Common.Utilities.Constants.Scenes;

namespace ValdeDor.Common.Manager.Login
{
    /// <summary>
    /// Runs the asset-server scene: once the server is picked in AssetsDomainConfig, Continue loads
    /// the next scene.
    /// </summary>
    public class AssetsDomainManager : MonoBehaviour
    {
        [SerializeField] private AssetsDomainConfig assetsDomainConfig;

        private void OnEnable()
        {
            assetsDomainConfig.OnContinuePressed += LoadNextScene;
        }

        private void OnDisable()
        {
            assetsDomainConfig.OnContinuePressed -= LoadNextScene;
        }

        public void LoadNextScene()
        {
            SceneManager.LoadSceneAsync(Constants_Scenes.SceneBuildIndexNext);
        }
    }
}
