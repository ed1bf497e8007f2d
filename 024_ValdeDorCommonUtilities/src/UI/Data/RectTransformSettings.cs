/*
 * Snapshots a RectTransform's pivot, anchors, anchored position, size delta and local position,
 * rotation and scale on Save, and restores them on Load.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="RectTransform"/> component.
    /// </summary>
    [System.Serializable]
    public class RectTransformSettings : IComponentSettings
    {
        public Type Type => typeof(RectTransform);

        public void Save(UnityEngine.Component component)
        {
            var rectTransform = component as RectTransform;
            this.pivot = rectTransform.pivot;
            this.anchorMin = rectTransform.anchorMin;
            this.anchorMax = rectTransform.anchorMax;
            this.anchoredPosition = rectTransform.anchoredPosition;
            this.sizeDelta = rectTransform.sizeDelta;
            this.localRotation = rectTransform.localRotation;
            this.localScale = rectTransform.localScale;
            this.localPosition = rectTransform.localPosition;
        }

        /// <summary>
        /// localPosition is written first and anchoredPosition last. So the stored
        /// anchoredPosition, read against the anchors just restored, decides the final x and y,
        /// while localPosition still supplies z.
        /// </summary>
        public void Load(UnityEngine.Component component)
        {
            (component as RectTransform).localPosition = this.localPosition;
            (component as RectTransform).localRotation = this.localRotation;
            (component as RectTransform).localScale = this.localScale;
            (component as RectTransform).pivot = this.pivot;
            (component as RectTransform).anchorMin = this.anchorMin;
            (component as RectTransform).anchorMax = this.anchorMax;
            (component as RectTransform).anchoredPosition = this.anchoredPosition;
            (component as RectTransform).sizeDelta = this.sizeDelta;
        }

        public Vector2 pivot;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector3 localPosition;
        /// <summary>
        /// Rotation and scale default to identity and one, so loading an instance that was never
        /// saved leaves the object unrotated and at normal size rather than collapsing it to zero
        /// scale.
        /// </summary>
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
    }
}
