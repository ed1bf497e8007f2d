/*
 * Copies a VerticalLayoutGroup's padding, spacing, alignment, arrangement order and child control,
 * scale and expand flags on Save, and writes them back on Load. Padding is kept in paddingVector
 * rather than in the obsolete RectOffset field.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="VerticalLayoutGroup"/> component.
    /// </summary>
    [System.Serializable]
    public class VerticalLayoutGroupSettings : IComponentSettings
    {
        public Type Type => typeof(VerticalLayoutGroup);

        public void Save(UnityEngine.Component component)
        {
            var group = component as VerticalLayoutGroup;
            // group.padding is a RectOffset, so this assignment and the reverse one in Load rely
            // on implicit conversions between RectOffset and Padding.
            this.paddingVector = group.padding;
            this.spacing = group.spacing;
            this.childAlignment = group.childAlignment;
            this.reverseArrangement = group.reverseArrangement;
            this.childControlWidth = group.childControlWidth;
            this.childControlHeight = group.childControlHeight;
            this.childScaleWidth = group.childScaleWidth;
            this.childScaleHeight = group.childScaleHeight;
            this.childForceExpandWidth = group.childForceExpandWidth;
            this.childForceExpandHeight = group.childForceExpandHeight;
        }

        /// <summary>
        /// Each line recasts the component, so a component that is not a VerticalLayoutGroup makes
        /// the first assignment throw.
        /// </summary>
        public void Load(UnityEngine.Component component)
        {
            (component as VerticalLayoutGroup).padding = this.paddingVector;
            (component as VerticalLayoutGroup).spacing = this.spacing;
            (component as VerticalLayoutGroup).childAlignment = this.childAlignment;
            (component as VerticalLayoutGroup).reverseArrangement = this.reverseArrangement;
            (component as VerticalLayoutGroup).childControlWidth = this.childControlWidth;
            (component as VerticalLayoutGroup).childControlHeight = this.childControlHeight;
            (component as VerticalLayoutGroup).childScaleWidth = this.childScaleWidth;
            (component as VerticalLayoutGroup).childScaleHeight = this.childScaleHeight;
            (component as VerticalLayoutGroup).childForceExpandWidth = this.childForceExpandWidth;
            (component as VerticalLayoutGroup).childForceExpandHeight = this.childForceExpandHeight;
        }

        /// <summary>
        /// JsonIgnore keeps this field out of Json.NET reading and writing entirely, and neither
        /// Save nor Load touches it.
        /// </summary>
        [JsonIgnore]
        [Obsolete]
        public RectOffset padding;
        public Padding paddingVector;
        public float spacing;
        public TextAnchor childAlignment;
        public bool reverseArrangement;
        /// <summary>
        /// childControlWidth and childControlHeight let the group set child sizes, the childScale
        /// flags make it account for child scale, and the childForceExpand flags make children take
        /// up spare space. All six flags are copied as they are.
        /// </summary>
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childScaleWidth;
        public bool childScaleHeight;
        public bool childForceExpandWidth;
        public bool childForceExpandHeight;
    }
}
