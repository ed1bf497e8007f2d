/*
 * Captures a ScrollRect's scrolling behaviour into one nested ScrollRectData object and reapplies
 * it. Save builds a fresh ScrollRectData on each call, turning the content, viewport and both
 * scrollbar references into path strings computed against the ScrollRect's own transform. Load
 * resolves those paths back through KindlingUtils.SearchForComponent from the same root and copies
 * the plain values across. Load reads through settings, so Save or deserialization must have
 * filled that field first, or Load throws.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="ScrollRect"/> component.
    /// </summary>
    [System.Serializable]
    public class ScrollRectSettings : IComponentSettings
    {

        /// <summary>
        /// Groups every stored value, so Save can replace the whole set at once by assigning a new
        /// instance.
        /// </summary>
        [System.Serializable]
        public class ScrollRectData
        {
            /// <summary>
            /// Path strings stand in for object references and are resolved back to components on
            /// the target in Load.
            /// </summary>
            public string contentPath;
            public bool horizontal;
            public bool vertical;
            public string viewportPath;
            public ScrollRect.MovementType movementType;
            /// <summary>
            /// Elasticity only matters when movementType is Elastic, and decelerationRate only when
            /// inertia is on; both are stored regardless.
            /// </summary>
            public float elasticity;
            public bool inertia;
            public float decelerationRate;
            public float scrollSensitivity;
            public string horizontalScrollbarPath;
            public float horizontalScrollbarSpacing;
            public ScrollRect.ScrollbarVisibility horizontalScrollbarVisibility;
            public string verticalScrollbarPath;
            public float verticalScrollbarSpacing;
            public ScrollRect.ScrollbarVisibility verticalScrollbarVisibility;
        }

        /// <summary>
        /// Virtual so a subclass can report a derived component type. Save and Load cast with as
        /// ScrollRect, so they accept any component that derives from ScrollRect.
        /// </summary>
        public virtual Type Type => typeof(ScrollRect);

        public void Save(UnityEngine.Component component)
        {
            // For a component that is not a ScrollRect, scrollRect is null, and reading
            // scrollRect.content then throws.
            var scrollRect = component as ScrollRect;
            settings = new ScrollRectData()
            {
                contentPath = KindlingUtils.CalculateTransformPath(scrollRect.content, component.transform),

                horizontal = scrollRect.horizontal,
                vertical = scrollRect.vertical,

                movementType = scrollRect.movementType,
                elasticity = scrollRect.elasticity,
                inertia = scrollRect.inertia,
                decelerationRate = scrollRect.decelerationRate,
                scrollSensitivity = scrollRect.scrollSensitivity,

                viewportPath = KindlingUtils.CalculateTransformPath(scrollRect.viewport, component.transform),

                horizontalScrollbarPath = KindlingUtils.CalculateTransformPath(scrollRect.horizontalScrollbar, component.transform),
                horizontalScrollbarVisibility = scrollRect.horizontalScrollbarVisibility,
                horizontalScrollbarSpacing = scrollRect.horizontalScrollbarSpacing,

                verticalScrollbarPath = KindlingUtils.CalculateTransformPath(scrollRect.verticalScrollbar, component.transform),
                verticalScrollbarVisibility = scrollRect.verticalScrollbarVisibility,
                verticalScrollbarSpacing = scrollRect.verticalScrollbarSpacing,
            };
        }

        /// <summary>
        /// Each assignment recasts the component, so a component that is not a ScrollRect makes the
        /// first assignment throw.
        /// </summary>
        public void Load(UnityEngine.Component component)
        {
            (component as ScrollRect).content = KindlingUtils.SearchForComponent<RectTransform>(component, this.settings.contentPath);

            (component as ScrollRect).horizontal = this.settings.horizontal;
            (component as ScrollRect).vertical = this.settings.vertical;

            (component as ScrollRect).movementType = this.settings.movementType;
            (component as ScrollRect).elasticity = this.settings.elasticity;
            (component as ScrollRect).inertia = this.settings.inertia;
            (component as ScrollRect).decelerationRate = this.settings.decelerationRate;
            (component as ScrollRect).scrollSensitivity = this.settings.scrollSensitivity;

            (component as ScrollRect).viewport = KindlingUtils.SearchForComponent<RectTransform>(component, this.settings.viewportPath);

            (component as ScrollRect).horizontalScrollbar = KindlingUtils.SearchForComponent<Scrollbar>(component, this.settings.horizontalScrollbarPath);
            (component as ScrollRect).horizontalScrollbarVisibility = this.settings.horizontalScrollbarVisibility;
            (component as ScrollRect).horizontalScrollbarSpacing = this.settings.horizontalScrollbarSpacing;

            (component as ScrollRect).verticalScrollbar = KindlingUtils.SearchForComponent<Scrollbar>(component, this.settings.verticalScrollbarPath);
            (component as ScrollRect).verticalScrollbarVisibility = this.settings.verticalScrollbarVisibility;
            (component as ScrollRect).verticalScrollbarSpacing = this.settings.verticalScrollbarSpacing;
        }

        /// <summary>
        /// Null until Save runs or deserialization fills it.
        /// </summary>
        public ScrollRectData settings;
    }
}
