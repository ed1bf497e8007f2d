/*
 * Stores a Scrollbar's value, direction, size and step count, plus its handle as a path string,
 * and writes them back on Load.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Scrollbar = UnityEngine.UI.Scrollbar;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="Scrollbar"/> component.
    /// </summary>
    [System.Serializable]
    public class ScrollBarSettings : IComponentSettings
    {
        public Type Type => typeof(Scrollbar);

        public void Save(UnityEngine.Component component)
        {
            var scrollbar = component as Scrollbar;

            this.value = scrollbar.value;
            this.direction = scrollbar.direction;
            this.size = scrollbar.size;
            // The handle reference is kept as a path from KindlingUtils.CalculateTransformPath,
            // computed against the scrollbar's own transform. Load passes that same root to
            // SearchForComponent, so the handle must keep the same place in the hierarchy under
            // the scrollbar to be found again.
            this.handleRect = KindlingUtils.CalculateTransformPath(scrollbar.handleRect, component.transform);
            this.numberOfSteps = scrollbar.numberOfSteps;
        }

        public void Load(UnityEngine.Component component)
        {
            (component as Scrollbar).value = this.value;
            (component as Scrollbar).direction = this.direction;
            (component as Scrollbar).size = this.size;
            (component as Scrollbar).handleRect = KindlingUtils.SearchForComponent<RectTransform>(component, this.handleRect);
            (component as Scrollbar).numberOfSteps = this.numberOfSteps;
        }

        public string handleRect;
        public float value;
        public Scrollbar.Direction direction;
        public float size;
        public int numberOfSteps;
    }
}
