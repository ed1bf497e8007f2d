using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Component settings that refer to files bundled with the Kindling (textures and the like)
    /// and so load through <see cref="LoadWithAssets"/>.
    /// </summary>
    public interface ILoadWithAssets
    {
        void LoadWithAssets(Component component, string[] bundledAssets);
    }
}
