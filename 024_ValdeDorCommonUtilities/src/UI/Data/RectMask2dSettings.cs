/*
 * Copies a RectMask2D's padding and softness into two private fields on Save and writes them back
 * on Load.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings of a <see cref="RectMask2D"/> component.
    /// </summary>
    [System.Serializable]
    public class RectMask2DSettings : IComponentSettings
    {
        public Type Type => typeof(RectMask2D);

        public void Save(UnityEngine.Component component)
        {
            var mask = component as RectMask2D;
            this.padding = mask.padding;
            this.softness = mask.softness;
        }

        public void Load(UnityEngine.Component component)
        {
            (component as RectMask2D).padding = this.padding;
            (component as RectMask2D).softness = this.softness;
        }

        /// <summary>
        /// Private fields need JsonProperty for Json.NET and SerializeField for Unity to include
        /// them; without the matching attribute, that serializer drops the value.
        /// </summary>
        [SerializeField, JsonProperty]
        private Vector4 padding;
        [SerializeField, JsonProperty]
        private Vector2Int softness;
    }
}
