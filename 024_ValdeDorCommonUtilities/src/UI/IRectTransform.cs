/*
 * Exposes the element's RectTransform through RT, read-only.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    public interface IRectTransform
    {
        RectTransform RT { get; }
    }
}
