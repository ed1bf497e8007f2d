using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// The scroll rect the builder's panels use; Kindling saves it with
    /// <see cref="Data.InertiaScrollRectSettings"/>.
    /// </summary>
    public class InertiaScrollRect : ScrollRect
    {
    }
}
