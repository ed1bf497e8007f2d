using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Hands out components placed under a given parent and takes them back.
    /// </summary>
    public interface IGetReleaseComponent<T> : IGetRelease<T>
    {
        T Get(Transform parent);
    }
}
