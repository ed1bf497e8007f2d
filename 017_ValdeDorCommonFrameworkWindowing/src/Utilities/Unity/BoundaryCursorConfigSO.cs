/*
 * ScriptableObject holding the horizontal and vertical resize cursor textures, reached through a
 * lazily loaded static Instance.
 */
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
    [CreateAssetMenu(fileName = "BoundaryCursorConfig", menuName = "ValdeDor/Boundary Cursor Config Asset")]
    public class BoundaryCursorConfigSO : ScriptableObject
    {
        private static BoundaryCursorConfigSO _boundaryCursorConfig;

        public Texture2D cursorHorizontal;
        public Texture2D cursorVertical;
        
        public static BoundaryCursorConfigSO Instance
        {
            get
            {
                // On first access this loads the asset named BoundaryCursorConfig from a Resources
                // folder and caches it. While no asset is found, every access retries the load,
                // logs a warning and returns null.
                if(_boundaryCursorConfig == null)
                {
                    _boundaryCursorConfig = Resources.Load("BoundaryCursorConfig") as BoundaryCursorConfigSO;
                    
                    if(_boundaryCursorConfig == null)
                    {
                        Debug.LogWarning("[BoundaryCursorConfigSO] No 'BoundaryCursorConfigSO' asset found in Resources folder!");
                        return null;
                    }
                }
                return _boundaryCursorConfig;
            }
        }
    }
}
