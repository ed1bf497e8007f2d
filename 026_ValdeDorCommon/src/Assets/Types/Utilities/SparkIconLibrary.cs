/*
 * Editor-created asset that maps spark type names to icon textures, falling back to a default
 * icon.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    [CreateAssetMenu(menuName = "ValdeDor/Spark Icon Library")]
    public class SparkIconLibrary : ScriptableObject
    {
        public Texture2D DefaultIcon;
        public List<Texture2D> Icons;

        /// <summary>
        /// Icons are checked in list order, so the first partial hit wins (a name like Light
        /// matches an icon named PointLight). False means DefaultIcon was returned, and it may
        /// itself be null.
        /// </summary>
        public bool GetIcon(string sparkTypeName, out Texture2D icon)
        {
            // look for exact matches first
            icon = Icons.FirstOrDefault(x => x.name == sparkTypeName);

            if (icon == null)
            {
                // then look for fallback matches
                icon = Icons.FirstOrDefault(x => x.name.Contains(sparkTypeName));

                if (icon == null)
                {
                    icon = DefaultIcon;
                    return false;
                }
            }

            return true;
        }
    }
}
