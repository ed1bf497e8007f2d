/*
 * A contract for a serializable description that builds, returns and tears down its scene
 * instance. T is covariant, so any implementer can be used as a holder of BaseInstanceData.
 */
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Interfaces
{
    public interface IHaveInstance<out T> where T : BaseInstanceData
    {
        /// <summary>
        /// Left out of JSON, so only the description is serialized and the live scene object is
        /// not.
        /// </summary>
        [JsonIgnore] T Instance { get; }
        string Name { get; }

        void DestroyInstance();
        T GetOrCreateObjectInstance();
        T CreateObjectInstance();
        T CreateObjectInstance(string name, Transform containedInTransform);
        /// <summary>
        /// Checks only the wrapper reference, not whether its Self object still exists.
        /// </summary>
        public bool HasInstance() => Instance is not null;
    }
}
