/*
 * Resolves physics layer indices and bitmasks from layer names, for use in raycasts and camera
 * culling.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        public static class Layers
        {          
            public static readonly int Map = LayerMask.NameToLayer("Map");
            /// <summary>
            /// Shifts a one-bit flag to the layer's index, so a layer at index 8 gives mask 256.
            /// </summary>
            public static readonly int MapMask = 1 << Map;
            public static readonly int Player = LayerMask.NameToLayer("Player");
            public static readonly int PlayerMask = 1 << Player;
            
            // Layer names
            public const string COLLIDER_VISUAL_LAYER_NAME = "ColliderVisual";
            public const string MAP_EDITOR_PREVIEW_LAYER_NAME = "MapEditorColliderPreview";
            public const string MAP_EXPLORER_PREVIEW_LAYER_NAME = "MapExplorerColliderPreview"; 
            
            /// <summary>
            /// Computed on every read with LayerMask.GetMask, which combines the named layers into
            /// one mask.
            /// </summary>
            public static int MapViewMask => LayerMask.GetMask("MapEditor", "MapExplorer");
            public static int MapColliderPreviewMask => LayerMask.GetMask(
                MAP_EDITOR_PREVIEW_LAYER_NAME,
                MAP_EXPLORER_PREVIEW_LAYER_NAME
            );
            /// <summary>
            /// ORs the two collider-preview layers together with the collider-visual layer, giving
            /// one mask that covers all three.
            /// </summary>
            public static int ColliderPreviewMask =>
                MapColliderPreviewMask |
                LayerMask.GetMask(COLLIDER_VISUAL_LAYER_NAME);
        }
    }
}
