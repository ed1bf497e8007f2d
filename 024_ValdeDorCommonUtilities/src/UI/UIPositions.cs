using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// This class will contain all the positions of a group of IUIElements with a single owner since same objects in
    /// different groups could have different owner and positions from the other group's objects
    /// </summary>
    [Serializable]
    public class UIPositions
    {
        /// <summary>
        /// The owner group guid
        /// </summary>
        [JsonProperty]
        public Guid GroupGuid { get; private set; }

        /// <summary>
        /// The position values
        /// </summary>
        [JsonProperty]
        public Dictionary<Guid, Vector2> Values { get; private set; } = new Dictionary<Guid, Vector2>();

        /// <summary>
        /// Values starts empty until positions are saved or deserialized.
        /// </summary>
        public UIPositions(Guid groupGuid)
        {
            GroupGuid = groupGuid;
        }

        /// <summary>
        /// Loads the saved position of the element, if there is a position of the element saved on the storage.
        /// </summary>
        /// <param name="element">The element which position will be loaded.</param>
        public bool TryLoadPosition(IUIElement element)
        {
            // Positions are the left-top corner in parent space, the same corner SavePosition
            // stores. A resized element therefore keeps its left-top corner.
            if (Values.TryGetValue(element.Guid, out var position))
            {
                element.RT.Move(position, Corner2D.LeftTop);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves the element position
        /// </summary>
        public void SavePosition(IUIElement element)
        {
            var parentSpaceRect = element.RT.GetParentSpaceRect();
            var newPos = parentSpaceRect.Corner(Corner2D.LeftTop);

            // The indexer overwrites an earlier save for the same Guid instead of throwing.
            Values[element.Guid] = newPos;
        }

        /// <summary>
        /// Is there a cached position of the input element
        /// </summary>
        public bool HasSavedPosition(IUIElement element)
        {
            return Values.ContainsKey(element.Guid);
        }
    }
}
