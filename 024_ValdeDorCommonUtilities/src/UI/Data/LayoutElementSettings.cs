/*
 * Copies the layout values of a LayoutElement into public fields so they can be serialized, and
 * writes them back onto a LayoutElement later; Save and Load touch the same eight members in the
 * same order.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


namespace ValdeDor.Common.Utilities.UI.Data
{
    [Serializable]
    public class LayoutElementSettings : IComponentSettings
    {
        public Type Type => typeof(LayoutElement);

        public bool ignoreLayout;
        public float minWidth;
        public float minHeight;
        public float preferredWidth;
        public float preferredHeight;
        public float flexibleWidth;
        public float flexibleHeight;
        public int layoutPriority;

        public void Save(Component component)
        {
            // The component must be a LayoutElement: any other type makes the cast null, and the
            // first member access throws NullReferenceException.
            var le = component as LayoutElement;
            this.ignoreLayout = le.ignoreLayout;
            this.minWidth = le.minWidth;
            this.minHeight = le.minHeight;
            this.preferredWidth = le.preferredWidth;
            this.preferredHeight = le.preferredHeight;
            this.flexibleWidth = le.flexibleWidth;
            this.flexibleHeight = le.flexibleHeight;
            this.layoutPriority = le.layoutPriority;
        }
        /// <summary>
        /// Writes the stored values back without checking them; on an instance that was never saved
        /// or deserialized, that means false and zeros overwrite the component's values.
        /// </summary>
        public void Load(Component component)
        {
            (component as LayoutElement).ignoreLayout = this.ignoreLayout;
            (component as LayoutElement).minWidth = this.minWidth;
            (component as LayoutElement).minHeight = this.minHeight;
            (component as LayoutElement).preferredWidth = this.preferredWidth;
            (component as LayoutElement).preferredHeight = this.preferredHeight;
            (component as LayoutElement).flexibleWidth = this.flexibleWidth;
            (component as LayoutElement).flexibleHeight = this.flexibleHeight;
            (component as LayoutElement).layoutPriority = this.layoutPriority;
        }
    }
}
