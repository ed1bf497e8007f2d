/*
 * Copies a Transform's local position, rotation and scale on Save and writes them back on Load.
 * When given a component of another type, it logs an error and does nothing else.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    public class TransformSettings : IComponentSettings
    {
        public Type Type => typeof(Transform);

        public void Save(UnityEngine.Component component)
        {
            var transform = component as Transform;

            if (transform == null)
            {
                // component.name is read here, so a null component throws instead of logging.
                LogUtility.LogError($"Component {component.name} is expected to be type {typeof(Transform)} but is actually type {component.GetType()}");
                return;
            }

            this.localPosition = transform.localPosition;
            this.localRotation = transform.localRotation;
            this.localScale = transform.localScale;
        }

        public void Load(UnityEngine.Component component)
        {
            var transform = component as Transform;

            if (transform == null)
            {
                LogUtility.LogError($"Component {component.name} is expected to be type {typeof(Transform)} but is actually type {component.GetType()}");
                return;
            }

            transform.localPosition = this.localPosition;
            transform.localRotation = this.localRotation;
            transform.localScale = this.localScale;
        }

        public Vector3 localPosition;
        /// <summary>
        /// Unlike RectTransformSettings, these fields have no defaults: an instance loaded before
        /// Save or deserialization writes a zero quaternion and zero scale.
        /// </summary>
        public Quaternion localRotation;
        public Vector3 localScale;
    }
}
