/*
 * Serializable record of a named, colored group of element guids, keyed by its own guid. The color
 * is stored as four plain floats, and the Color property wrapping them is left out of JSON.
 * NewGroup gives a fresh guid, a default name and a random hue with fixed saturation and value;
 * DeepCopy keeps the guid but gives the copy its own member set.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [Serializable]
    public class UIGroup : IGuid, IName
    {
        public Guid guid = Guid.NewGuid();
        public string name;
        public HashSet<Guid> elementGuids = new();

        public float r;
        public float g;
        public float b;
        public float a;

        public Guid Guid => guid;
        public string Name => name;

        [JsonIgnore]
        public Color Color
        {
            get => new(r, g, b, a);
            set
            {
                r = value.r;
                g = value.g;
                b = value.b;
                a = value.a;
            }
        }

        public static UIGroup NewGroup()
        {
            return new UIGroup
            {
                guid = Guid.NewGuid(),
                name = "New Group",
                Color = Color.HSVToRGB(UnityEngine.Random.value, .45f, .75f),
            };
        }

        /// <summary>
        /// A group whose own guid is empty is never reported empty; otherwise it is empty with no
        /// members or with just one member that is the empty guid.
        /// </summary>
        public bool IsEmpty()
        {
            if (guid == Guid.Empty) { return false; }
            if (elementGuids.Count == 0) { return true; }

            if (elementGuids.Count == 1) {
                foreach (var elementGuid in elementGuids) {
                    if (elementGuid == Guid.Empty) return true;
                }
            }

            return false;
        }

        public UIGroup DeepCopy()
        {
            // MemberwiseClone would share the HashSet with the original, so the set is replaced;
            // the guid is copied, so the copy has the same identity.
            var copy = ((UIGroup)MemberwiseClone());
            copy.elementGuids = new HashSet<Guid>();
            copy.elementGuids.AddRange(elementGuids);
            return copy;
        }
    }
}
