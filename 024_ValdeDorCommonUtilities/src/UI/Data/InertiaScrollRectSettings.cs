/*
 * Reuses the ScrollRect save and load logic unchanged for InertiaScrollRect, overriding only the
 * reported component type.
 */
using System;

namespace ValdeDor.Common.Utilities.UI.Data
{
    /// <summary>
    /// Serializable object storing settings for an <see cref="InertiaScrollRect"/> component, which itself inherits from <see cref="UnityEngine.UI.ScrollRect"/>.
    /// </summary>
    public class InertiaScrollRectSettings : ScrollRectSettings
    {
        public override Type Type => typeof(InertiaScrollRect);
    }
}
