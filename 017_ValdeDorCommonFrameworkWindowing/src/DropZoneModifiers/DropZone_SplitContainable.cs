/*
 * Drop target that splits a containable. Setup records the target and its allowed split
 * directions. Start adds the object's Image to the shared droppable-zone set, and OnDestroy
 * removes it. Split asks the target to divide in the chosen direction.
 */
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using ValdeDor.Common.Framework.Windowing.Utilities;
using UnityEngine;
using UnityEngine.UI;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.DropZoneModifiers
{
    public class DropZone_SplitContainable : MonoBehaviour
    {
        public IContainable containableToSplit { get; internal set; }

        /// <summary>
        /// Starts empty rather than null, so reading the directions before Setup finds no entries.
        /// </summary>
        public SplitDirection[] validDirections = System.Array.Empty<SplitDirection>();

        public void Setup(IContainable splitContainable, params SplitDirection[] validDirections)
        {
            containableToSplit = splitContainable;
            this.validDirections = validDirections;
        }

        private void Start()
        {
            var thisImg = GetComponent<Image>();

            if (thisImg == null)
            {
                Debug.LogError("No image object found on " + gameObject.name);
                return;
            }

            WindowingUtilities.AllDroppableZones.Add(thisImg);
        }

        private void OnDestroy()
        {
            WindowingUtilities.AllDroppableZones.Remove(GetComponent<Image>());
        }

        public bool Split(IContainable newContainer, SplitDirection directionSplit)
        {
            // Returns false without splitting when Setup never supplied a target; otherwise the
            // split ratio is fixed at 0.5.
            return containableToSplit != null &&
                   containableToSplit.SplitContainer(directionSplit, .5f, newContainer);
        }
    }
}
